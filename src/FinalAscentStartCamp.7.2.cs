/*
 * Turns a grid of laid cells, with a height per corner and a front that snaps some corners to new
 * depths, into ground geometry. LayChunk tessellates one chunk of cells into a rendered mesh with
 * a collider, sharing corner vertices through Vertex and hanging double-sided skirts along open
 * edges. MeshHeight answers height queries from the same triangles, choosing each cell's diagonal
 * the same way. DriftOf walks the laid edges that face open ground and chains them through their
 * shared corners. At each corner it emits nine-point rows, which Strip stitches into sloping
 * slabs, and LayDrifts builds them into a mesh, keep-out discs and print entries. Point supplies
 * every corner position, so a change to snapping moves tessellation, sampling and drifts together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        // The tessellation of one chunk of grid cells: each cell is two
        // triangles, the diagonal chosen by the snapped front, and every
        // open edge hangs a skirt. Collider, render, UVs.
        private static int LayChunk(Field f, Form m, Transform holder, Material ground, int cx0, int cz0)
        {
            // The chunk's end is clamped to the grid, so the last chunk in a row or column can be
            // narrower; stride counts corners, one more than cells.
            int cx1 = Mathf.Min(cx0 + Chunk, f.Nx), cz1 = Mathf.Min(cz0 + Chunk, f.Nz);
            int stride = cx1 - cx0 + 1;
            // Maps each local corner to its vertex index, or -1 if it has none yet, in rows of
            // stride corners, so adjacent cells reuse one vertex and one smooth normal.
            var at = new int[stride * (cz1 - cz0 + 1)];
            for (int i = 0; i < at.Length; ++i) at[i] = -1;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // Stone and plate islands hang skirts SkirtStone deep; all others hang them 30 units.
            float skirt = f.Stone || f.Plates ? SkirtStone : 30f;
            for (int cx = cx0; cx < cx1; ++cx)
                for (int cz = cz0; cz < cz1; ++cz)
                {
                    if (!m.Laid[cx, cz]) continue;
                    int a = Vertex(f, m, at, stride, cx0, cz0, cx, cz, verts, normals, uv);
                    int b = Vertex(f, m, at, stride, cx0, cz0, cx + 1, cz, verts, normals, uv);
                    int c = Vertex(f, m, at, stride, cx0, cz0, cx + 1, cz + 1, verts, normals, uv);
                    int d = Vertex(f, m, at, stride, cx0, cz0, cx, cz + 1, verts, normals, uv);
                    // When the front snaps the left column to corner row cz+1 and the right column
                    // to cz, the cell splits along b–d, otherwise along a–c. MeshHeight repeats
                    // this exact test, so the two must change together or sampled heights will
                    // leave the drawn surface.
                    bool downLeft = m.Snap[cx] == cz + 1 && m.Snap[cx + 1] == cz;
                    tris.Add(a); tris.Add(d); tris.Add(downLeft ? b : c);
                    tris.Add(downLeft ? b : a); tris.Add(downLeft ? d : c); tris.Add(downLeft ? c : b);
                    // Edges are taken in the order a→b→c→d around the cell, the same orientation
                    // DriftOf gives them; a skirt hangs only where the neighbour counts as Open.
                    if (Open(f, m, cx - 1, cz)) Hang(verts, normals, uv, tris,
                        Point(f, m, cx, cz + 1), Point(f, m, cx, cz), skirt);
                    if (Open(f, m, cx + 1, cz)) Hang(verts, normals, uv, tris,
                        Point(f, m, cx + 1, cz), Point(f, m, cx + 1, cz + 1), skirt);
                    if (Open(f, m, cx, cz - 1)) Hang(verts, normals, uv, tris,
                        Point(f, m, cx, cz), Point(f, m, cx + 1, cz), skirt);
                    if (Open(f, m, cx, cz + 1)) Hang(verts, normals, uv, tris,
                        Point(f, m, cx + 1, cz + 1), Point(f, m, cx, cz + 1), skirt);
                }
            // An empty chunk creates no Mesh or GameObject and reports 0 triangles.
            if (tris.Count == 0) return 0;
            var mesh = new Mesh { name = $"FA_StartCamp {cx0 / Chunk},{cz0 / Chunk}",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh's CPU-side data readable after upload.
            mesh.UploadMeshData(false);
            var chunk = new GameObject(mesh.name) { layer = TerrainLayer };
            chunk.transform.SetParent(holder, false);
            chunk.AddComponent<MeshFilter>().sharedMesh = mesh;
            chunk.AddComponent<MeshRenderer>().sharedMaterial = ground;
            chunk.AddComponent<MeshCollider>().sharedMesh = mesh;
            // The count includes skirt triangles, two per panel and four per hung edge.
            return tris.Count / 3;
        }

        private static int Vertex(Field f, Form m, int[] at, int w, int cx0, int cz0, int cx, int cz,
                                  List<Vector3> verts, List<Vector3> normals, List<Vector2> uv)
        {
            // Same local layout as the at array in LayChunk: x offset plus z offset times the
            // corner stride.
            int key = (cx - cx0) + (cz - cz0) * w;
            if (at[key] >= 0) return at[key];
            Vector3 p = Point(f, m, cx, cz);
            at[key] = verts.Count;
            verts.Add(p);
            // Central differences over the neighbouring corners, 4 units apart; for example,
            // heights 10 and 14 on either side give a slope of 0.5 and a normal of (-0.5, 1, 0)
            // before normalising.
            float sx = Slope(f, m, cx - 1, cz, cx + 1, cz, p.y);
            float sz = Slope(f, m, cx, cz - 1, cx, cz + 1, p.y);
            normals.Add(new Vector3(-sx, 1f, -sz).normalized);
            // World-planar UVs: the texture repeats every 10 units in x and z across chunk
            // borders.
            uv.Add(new Vector2(p.x, p.z) * 0.1f);
            return at[key];
        }

        private static Vector3 Point(Field f, Form m, int cx, int cz)
        {
            // A corner whose row is this column's snap row moves to the front's depth; every other
            // corner keeps its grid depth.
            float depth = m.Snap[cx] == cz ? m.FrontZ[cx] : f.CornerZ(cz);
            return new Vector3(f.CornerX(cx), m.Corner[cx, cz], depth);
        }

        // A corner's height, if that's where it is; NaN off the grid, so
        // Slope ignores it.
        private static float CornerAt(Field f, Form m, int cx, int cz)
        {
            // Corner indices run 0..Nx and 0..Nz inclusive, one more than cells.
            return cx >= 0 && cz >= 0 && cx <= f.Nx && cz <= f.Nz ? m.Corner[cx, cz] : float.NaN;
        }

        // Central-difference slope from corner a to corner b, with off-grid
        // corners taken at height h. Shading vertices only.
        private static float Slope(Field f, Form m, int ax, int az, int bx, int bz, float h)
        {
            float ha = CornerAt(f, m, ax, az), hb = CornerAt(f, m, bx, bz);
            bool ia = !float.IsNaN(ha), ib = !float.IsNaN(hb);
            // Each present neighbour adds one 4-unit step: both present gives (hb − ha) / 8, one
            // present measures from h over 4, none gives 0. For example, a missing, h = 12, hb =
            // 14 gives 0.5.
            float run = (ia ? 4f : 0f) + (ib ? 4f : 0f);
            return run > 0f ? ((ib ? hb : h) - (ia ? ha : h)) / run : 0f;
        }

        private static bool Open(Field f, Form m, int x, int z)
            => x < 0 || z < 0 || x >= f.Nx || z >= f.Nz || (!m.Laid[x, z] && !m.Hidden[x, z]);

        private static void Hang(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris, Vector3 from, Vector3 to, float depth)
        {
            Vector3 drop = Vector3.down * depth;
            // The same quad is emitted with both windings so the skirt shows from either side.
            Panel(verts, normals, uv, tris, from, to, to + drop, from + drop);
            Panel(verts, normals, uv, tris, to, from, from + drop, to + drop);
        }

        private static void Panel(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Each panel gets its own four vertices and one flat normal, so skirts stay hard-edged
            // against the smooth ground.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            int start = verts.Count;
            foreach (Vector3 p in new[] { a, b, c, d })
            {
                verts.Add(p);
                normals.Add(n);
                // Vertical UVs: x+z runs along the skirt and height runs down it.
                uv.Add(new Vector2(p.x + p.z, p.y) * 0.1f);
            }
            tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
            tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
        }

        // The surface under a point: the tessellation's own triangle where a
        // laid cell holds it, the ground everywhere else.
        private static float MeshHeight(Field f, Form m, float px, float pz, uint seed, out Vector3 normal)
        {
            // Cells are 4 units square from (X0, Z0); the column is exact, but the row must be
            // searched because snapped corners bend row edges.
            int cx = Mathf.FloorToInt((px - f.X0) / 4f);
            int cz = Mathf.FloorToInt((pz - f.Z0) / 4f);
            normal = Vector3.up;
            int row = -1;
            if (cx >= 0 && cx < f.Nx)
            {
                float t = (px - f.CornerX(cx)) / 4f;
                // Checks the neighbouring rows as well, because a snapped edge can carry a point
                // across its grid row; the first row whose lower and upper edges bracket pz at
                // fraction t wins.
                for (int k = cz - 1; k <= cz + 1 && row < 0; ++k)
                {
                    if (k < 0 || k >= f.Nz) continue;
                    if (pz >= RowZ(f, m, cx, k, t) && pz < RowZ(f, m, cx, k + 1, t)) row = k;
                }
            }
            // Points outside the grid, between rows, or on unlaid cells fall back to Ground, and
            // the normal stays straight up.
            if (row < 0 || !m.Laid[cx, row]) return Ground(f, m, px, pz, seed);
            Vector3 p00 = Point(f, m, cx, row), p10 = Point(f, m, cx + 1, row);
            Vector3 p11 = Point(f, m, cx + 1, row + 1), p01 = Point(f, m, cx, row + 1);
            Vector3 a, b, c;
            // Same diagonal test as LayChunk; the triangles picked here are LayChunk's own
            // (a,d,b)/(b,d,c) or (a,d,c)/(a,c,b).
            if (m.Snap[cx] == row + 1 && m.Snap[cx + 1] == row)
            {
                // A product of Side values that is zero or positive puts the point on p00's side
                // of the diagonal, or on the diagonal.
                bool first = Side(p10, p01, px, pz) * Side(p10, p01, p00.x, p00.z) >= 0; // same side as p00?
                a = first ? p00 : p10; b = p01; c = first ? p10 : p11;
            }
            else
            {
                bool first = Side(p00, p11, px, pz) * Side(p00, p11, p01.x, p01.z) >= 0; // same side as p01?
                a = p00; b = first ? p01 : p11; c = first ? p11 : p10;
            }
            Vector3 n = Vector3.Cross(b - a, c - a);
            // The plane is flipped to face up so the division below uses a positive y.
            if (n.y < 0) n = -n;
            // A near-vertical triangle, for example one whose snapped corners collapse in plan,
            // cannot give a height, so the ground is used.
            if (n.y <= 1e-6f) return Ground(f, m, px, pz, seed);
            normal = n.normalized;
            // Solves n·(P − a) = 0 for y at (px, pz).
            return a.y - (n.x * (px - a.x) + n.z * (pz - a.z)) / n.y;
        }

        // Z on a row's snapped top edge at along-shore fraction t.
        private static float RowZ(Field f, Form m, int x, int k, float t)
        {
            // Interpolates linearly between the two column corners of corner row k, each snapped
            // to the front if that is its snap row.
            float z0 = m.Snap[x] == k ? m.FrontZ[x] : f.CornerZ(k);
            float z1 = m.Snap[x + 1] == k ? m.FrontZ[x + 1] : f.CornerZ(k);
            return z0 + (z1 - z0) * t;
        }

        /// <summary>
        /// The 2D cross product in the x–z plane: its sign tells which side of the line from→to the
        /// point lies on, and zero means on the line.
        /// </summary>
        private static float Side(Vector3 from, Vector3 to, float px, float pz)
            => (to.x - from.x) * (pz - from.z) - (to.z - from.z) * (px - from.x);

        // The drifts for the island's open edges: every edge of a laid cell
        // facing open ground becomes a strand, its corners fan where one
        // edge turns into the next or ends, and wear a single mitred row
        // where two edges meet.
        private static Drift DriftOf(Field f, Form m, FinalAscentStartCamp.EdgePlan plan, uint seed)
        {
            var d = new Drift();
            // Only plate islands that are neither stone nor soft-joined get drifts; for all others
            // an empty Drift with no triangles returns, and LayDrifts stops there.
            if (!f.Plates || f.Stone || SoftJoins(f)) return d;
            // Corners are keyed x·(Nz+1)+z and decoded with key / w and key % w.
            int w = f.Nz + 1;
            var crestBy = new Dictionary<int, List<Vector2>>();
            var scaleBy = new Dictionary<int, float>();
            var gaps = new HashSet<int>();
            var from = new List<int>();
            var to = new List<int>();
            var dirOf = new List<Vector2>();
            // Only laid cells not more than 48 units below Zf are considered; a NaN Z also passes,
            // since the test is negated.
            for (int cx = 0; cx < f.Nx; ++cx)
                for (int cz = 0; cz < f.Nz; ++cz)
                    if (m.Laid[cx, cz] && !(f.Z(cz) < f.Zf - 48f))
                        for (int side = 0; side < 4; ++side)
                        {
                            // Side 0 faces −x, 1 faces +x, 2 faces −z, 3 faces +z.
                            int dx = side == 0 ? -1 : side == 1 ? 1 : 0, dz = side == 2 ? -1 : side == 3 ? 1 : 0;
                            // Unlike Open, a neighbour off the grid is skipped, so the grid border
                            // gets no drift.
                            if (dx + cx < 0 || dz + cz < 0 || dx + cx >= f.Nx || dz + cz >= f.Nz ||
                                !Open(f, m, dx + cx, dz + cz)) continue;
                            // A +z edge whose two corners are both in the plan's scree is left to
                            // the scree.
                            if (side == 3 && plan != null && plan.Scree != null && plan.Scree[cx] && plan.Scree[cx + 1])
                                continue;
                            // Endpoints follow LayChunk's a→b→c→d order around the cell, so along
                            // a boundary one edge's end corner is the next edge's start; this is
                            // what lets fromEdges and toEdges chain them.
                            int jx0 = side == 1 || side == 3 ? cx + 1 : cx;
                            int jz0 = side == 0 || side == 3 ? cz + 1 : cz;
                            int jx1 = side == 1 || side == 2 ? cx + 1 : cx;
                            int jz1 = side == 1 || side == 3 ? cz + 1 : cz;
                            Vector3 p0 = Point(f, m, jx0, jz0), p1 = Point(f, m, jx1, jz1);
                            float low = Mathf.Min(p0.y, p1.y);
                            float own = f.Own[dx + cx, dz + cz];
                            // The drop is how far the slab must fall to meet the neighbour's own
                            // ground plus 1.5, clamped to 2.5..10. For example, low 20 over own 15
                            // gives 6.5; over own 19.5 it clamps to 2.5; with no own height it is
                            // 10.
                            float drop = float.IsNaN(own) ? 10f
                                : Mathf.Clamp(low - own + 1.5f, 2.5f, 10f);
                            // Rotates the edge direction into its outward normal: an edge running
                            // +x yields −z, toward the open cell below it.
                            var normal = new Vector2(p1.z - p0.z, p0.x - p1.x);
                            Vector2 normalized = normal.normalized;
                            // Each end corner collects every outward normal touching it, keeps the
                            // largest drop, and is marked a gap if any of its edges has no own
                            // ground.
                            foreach (int key in new[] { jx0 * w + jz0, jx1 * w + jz1 })
                            {
                                if (!crestBy.TryGetValue(key, out List<Vector2> list))
                                {
                                    list = new List<Vector2>(2);
                                    crestBy[key] = list;
                                    scaleBy[key] = drop;
                                }
                                list.Add(normalized);
                                scaleBy[key] = Mathf.Max(scaleBy[key], drop);
                                if (float.IsNaN(own)) gaps.Add(key);
                            }
                            from.Add(jx0 * w + jz0);
                            to.Add(jx1 * w + jz1);
                            dirOf.Add(normalized);
                            d.Gaps += float.IsNaN(own) ? 1 : 0;
                            // An edge counts as covered when the own ground reaches within 1 unit
                            // of the edge's lower corner.
                            d.Covered += !float.IsNaN(own) && own >= low - 1f ? 1 : 0;
                        }
            d.Edges = from.Count;
            if (d.Edges == 0) return d;
            var keys = new List<int>(crestBy.Keys);
            // Corners are processed in key order, so the vertex layout does not depend on
            // dictionary enumeration order.
            keys.Sort();

            var fromEdges = new Dictionary<int, List<int>>();   // corner -> edges taking off here
            var toEdges = new Dictionary<int, List<int>>();     // corner -> edges landing here
            for (int e = 0; e < from.Count; ++e) { Add(fromEdges, from[e], e); Add(toEdges, to[e], e); }
            // takeOff holds the first vertex of the row at each edge's start corner, and treadOf
            // the row at its end corner. Every edge gets both, because each branch below assigns
            // every edge meeting its corner.
            var takeOff = new int[from.Count];
            var treadOf = new int[from.Count];
            var fanBy = new Dictionary<int, int>();
            var spokesBy = new Dictionary<int, int>();
            var reachBy = new Dictionary<int, float>();
            var tongues = new List<int>();
            foreach (int key in keys)
            {
                Vector3 p = Point(f, m, key / w, key % w);
                bool gap = gaps.Contains(key);
                // Two noise samples, at scale 9 and DriftScaleWide, weighted 0.65 and 0.35, vary
                // each corner's strand.
                float jitter = 0.65f * (2f * FinalAscentSummitScree.Noise(p.x / 9f, p.z / 9f, seed ^ DriftSalt) - 1f)
                    + 0.35f * (2f * FinalAscentSummitScree.Noise(p.x / DriftScaleWide, p.z / DriftScaleWide, seed ^ DriftWideSalt) - 1f);
                // Only gap corners vary their drop. Reach is drop / 0.8, so with jitter 0 a drop
                // of 10 reaches 12.5. reachBy adds dive / 1.43, exactly the run of a row's last
                // point; for a non-gap corner that is 12.5 + 1.75 = 14.25.
                float drop = scaleBy[key] * (gap ? 1f + 0.35f * jitter : 1f);
                float reach = drop / 0.8f * (1f + 0.35f * jitter);
                float dive = gap ? 26f : 2.5f;
                float wander = 1.5f * (2f * FinalAscentSummitScree.Noise(p.x / 9f, p.z / 9f, seed ^ DriftWanderSalt) - 1f);
                reachBy[key] = reach + dive / 1.43f;
                toEdges.TryGetValue(key, out List<int> backward);
                fromEdges.TryGetValue(key, out List<int> forward);
                int fi = d.Verts.Count;
                fanBy[key] = fi;
                // One edge in, one edge out, bending: for example (cx,cz)→(cx+1,cz) into
                // (cx+1,cz)→(cx+1,cz+1) gives 16 in Turns. Straight runs and inward bends fall to
                // the mitred row below.
                if (backward != null && forward != null && backward.Count == 1 && forward.Count == 1 &&
                    Turns(f, m, from, to, w, backward[0], forward[0]))
                {
                    // The two edges meet in a corner and turn: one fan
                    // sweeps across from the one to the other.
                    for (int j = 0; j <= 3; ++j)
                    {
                        Vector2 along = Vector2.Lerp(dirOf[backward[0]], dirOf[forward[0]], j / 3f).normalized;
                        DriftRow(d, p, along, drop, reach, dive, wander, gap, seed, 0f);
                    }
                    for (int j = 0; j < 3; ++j)
                        Strip(d, fi + j * RowCount, fi + (j + 1) * RowCount, true);
                    // The fan's first row carries the incoming edge and its last row the outgoing
                    // one.
                    treadOf[backward[0]] = fi;
                    takeOff[forward[0]] = fi + 3 * RowCount;
                    spokesBy[key] = 4;
                    tongues.Add(fi);
                    for (int j = 0; j <= 3; ++j)
                    {
                        Vector2 along = Vector2.Lerp(dirOf[backward[0]], dirOf[forward[0]], j / 3f).normalized;
                        DriftDiscs(f, m, d, p, along, reachBy[key], 0.35f);
                    }
                }
                else if (crestBy[key].Count == 1)
                {
                    // A corner touching only one edge is where a strand ends; flank points along
                    // the edge's line away from it, past this corner.
                    int edge = backward != null ? backward[0] : forward[0];
                    Vector3 bodyCorner = Point(f, m, from[edge] / w, from[edge] % w);
                    Vector3 trunk = Point(f, m, to[edge] / w, to[edge] % w);
                    Vector2 flank = backward != null
                        ? new Vector2(trunk.x - bodyCorner.x, trunk.z - bodyCorner.z).normalized
                        : new Vector2(bodyCorner.x - trunk.x, bodyCorner.z - trunk.z).normalized;
                    for (int j = 0; j <= 3; ++j)
                    {
                        Vector2 along = Vector2.Lerp(dirOf[edge], flank, j / 3f).normalized;
                        // Rows turning toward the flank are held ever lower, down to ScreeTan per
                        // unit of run on the last row.
                        DriftRow(d, p, along, drop, reach, dive, wander, gap,
                            seed, ScreeTan * j / 3f);
                    }
                    for (int j = 0; j < 3; ++j)
                        Strip(d, fi + j * RowCount, fi + (j + 1) * RowCount, true);
                    if (backward != null) treadOf[edge] = fi;
                    else takeOff[edge] = fi;
                    spokesBy[key] = 4;
                    tongues.Add(fi);
                    int tread = fi + 3 * RowCount;
                    // The last, flank-facing row is closed underneath by curtain segments whose
                    // floor sits 6 below its outermost point.
                    float veranda = d.Verts[tread + RowCount - 1].y - 6f;
                    for (int i = 0; i + 1 < RowCount; ++i)
                        d.Curtains.Add(new DriftWall { A = d.Verts[tread + i], B = d.Verts[tread + i + 1], Floor = veranda });
                    for (int j = 0; j <= 3; ++j)
                    {
                        Vector2 along = Vector2.Lerp(dirOf[edge], flank, j / 3f).normalized;
                        DriftDiscs(f, m, d, p, along, reachBy[key], 0.35f);
                    }
                }
                else
                {
                    // Every other corner, including inward bends and corners with three or more
                    // edges, gets a single row along the mitre of its normals, shared by all edges
                    // meeting there.
                    DriftRow(d, p, Mitre(crestBy[key]), drop, reach, dive, wander, gap, seed, 0f);
                    spokesBy[key] = 1;
                    foreach (int e in backward ?? new List<int>()) treadOf[e] = fi;
                    foreach (int e in forward ?? new List<int>()) takeOff[e] = fi;
                }
                // Low, High and Reach track the extremes over all corners for the note.
                d.Low = Mathf.Min(d.Low, drop);
                d.High = Mathf.Max(d.High, drop + dive);
                d.Reach = Mathf.Max(d.Reach, reachBy[key]);
            }
            for (int e = 0; e < from.Count; ++e)
            {
                int start = takeOff[e];
                int tread = treadOf[e];
                // Each edge's slab joins its start row to its end row, with the winding left as
                // built.
                Strip(d, start, tread, false);
                Foot(d, start, tread);
                // Each row's first point is its corner itself (t = 0 leaves no run, wander or
                // roughness), so mid is the edge's midpoint.
                Vector3 mid = (d.Verts[start] + d.Verts[tread]) * 0.5f;
                DriftDiscs(f, m, d, mid, dirOf[e], (reachBy[from[e]] + reachBy[to[e]]) * 0.5f, 0f);
            }
            // Fans also get a foot under each of their three slices.
            foreach (int t in tongues)
                for (int j = 0; j < 3; ++j)
                    Foot(d, t + j * RowCount, t + (j + 1) * RowCount);
            // Normals come after all triangles, because they are summed from them.
            DriftNormals(f, m, d, keys, fanBy, spokesBy, w);
            d.Note = $"Start drifts: {d.Edges} slab-table edges ({d.Gaps} over ground the band does not see, " +
                $"{d.Edges - d.Gaps - d.Covered} over lower own ground, {d.Covered} against own ground), {d.Low:F1}..{d.High:F1} m down, " +
                $"reach up to {d.Reach:F0} m, {d.Verts.Count} vertices.";
            return d;
        }

        /// <summary>
        /// Points 0..6 reach out and fall; points 7 and 8 dive.
        /// </summary>
        private static int RowCount => 9;

        // Along a strand, every point that falls off the laid cells keeps
        // the placement of other things out with a disc.
        private static void DriftDiscs(Field f, Form m, Drift d, Vector3 p, Vector2 dir, float run, float spread)
        {
            // Samples every 4 units at 2, 6, 10…; a run of 14.25 samples 2, 6, 10 and 14. The
            // radius is at least 3.5 and grows by spread per unit, 5.9 at 14 with spread 0.35.
            for (int j = 0; 4 * j < run; ++j)
            {
                float s = 4f * (j + 0.5f);
                float x = p.x + dir.x * s, z = p.z + dir.y * s;
                if (!LaidAt(f, m, x, z))
                    d.Discs.Add(new Spot { X = x, Z = z, R = Mathf.Max(3.5f, spread * s + 1f), Rock = true, Hard = true });
            }
        }

        /// <summary>
        /// Appends value to the list under key, creating the list on first use.
        /// </summary>
        private static void Add(Dictionary<int, List<int>> map, int key, int value)
        {
            if (!map.TryGetValue(key, out List<int> list)) { list = new List<int>(1); map[key] = list; }
            list.Add(value);
        }

        // Whether the path from edge `came` into edge `went` bends to the left.
        private static bool Turns(Field f, Form m, List<int> from, List<int> to, int w, int came, int went)
        {
            Vector3 a = Point(f, m, from[came] / w, from[came] % w);
            Vector3 b = Point(f, m, to[came] / w, to[came] % w);
            Vector3 c = Point(f, m, to[went] / w, to[went] % w);
            // The 2D cross product of the incoming and outgoing directions; the 0.1 threshold
            // treats near-straight paths as not turning.
            return (b.x - a.x) * (c.z - b.z) - (b.z - a.z) * (c.x - b.x) > 0.1f;
        }

        // One row of a strand: it reaches out over six steps while falling by
        // drop, then dives over the last two; `open` rows fall with an
        // ease-in curve, the rest smoothly.
        private static void DriftRow(Drift d, Vector3 p, Vector2 dir, float drop, float reach, float dive, float wander, bool open, uint seed, float steep = 0f)
        {
            // arm is perpendicular to dir, the axis along which wander shifts the row.
            Vector2 arm = new Vector2(-dir.y, dir.x).normalized;
            for (int i = 0; i < RowCount; ++i)
            {
                // t rises 0..1 over points 0..6 and q over 7..8 (0.5, then 1), so the last point
                // runs reach + dive / 1.43 and lies drop + dive below p.
                float t = Mathf.Min(1f, i / 6f), q = i > 6 ? (i - 6) / 2f : 0f;
                float run = reach * t + dive / 1.43f * q;   // the slab reaches in before it dives under
                float fore = p.x + dir.x * run + arm.x * wander * t;
                float aft = p.z + dir.y * run + arm.y * wander * t;
                // Roughness is scaled by 4t(1 − t): zero at the corner and at the slab's lip,
                // largest halfway out.
                float rough = 0.6f * (2f * FinalAscentSummitScree.Noise(fore / 5f, aft / 5f, seed ^ DriftRoughSalt) - 1f) * 4f * t * (1f - t);
                // At t = 0.5 the open curve has fallen 0.375 of the drop.
                float fall = open ? t * t * (2f - t) : FinalAscentSummitScree.Smooth(t);
                // The second term only matters when steep > 0, holding the point at least
                // steep·run below the corner.
                d.Verts.Add(new Vector3(fore, Mathf.Min(p.y - drop * fall - dive * q + rough, p.y - steep * run), aft));
            }
        }

        // Two rows back to back; `upward` turns every triangle to face up.
        private static void Strip(Drift d, int a, int b, bool upward)
        {
            // Joins matching points of two rows: eight quads, sixteen triangles.
            for (int i = 0; i + 1 < RowCount; ++i)
            {
                AddTri(d, a + i, b + i, b + i + 1, upward);
                AddTri(d, a + i, b + i + 1, a + i + 1, upward);
            }
        }

        private static void AddTri(Drift d, int i, int j, int k, bool upward)
        {
            Vector3 a = d.Verts[i];
            // along equals the y component of Cross(j − a, k − a), so its sign tells whether the
            // wound triangle faces up or down.
            float along = (d.Verts[j].z - a.z) * (d.Verts[k].x - a.x) - (d.Verts[j].x - a.x) * (d.Verts[k].z - a.z);
            // Upward strips drop triangles with no area in plan and flip the rest to face up;
            // other strips keep their winding and degenerate triangles.
            if (upward && Mathf.Abs(along) < 1e-6f) return;
            bool flip = upward && along < 0;
            d.Tris.Add(i); d.Tris.Add(flip ? k : j); d.Tris.Add(flip ? j : k);
        }

        // The foot: a curtain hung from the outermost points of two rows.
        private static void Foot(Drift d, int a, int b)
        {
            // The outermost point of a row is its last, at index RowCount − 1.
            Vector3 p = d.Verts[a + RowCount - 1], q = d.Verts[b + RowCount - 1];
            // The curtain's floor sits 6 below the lower of the two points.
            d.Curtains.Add(new DriftWall { A = p, B = q, Floor = Mathf.Min(p.y, q.y) - 6f });
        }

        private static Vector2 Mitre(List<Vector2> normals)
        {
            Vector2 sum = Vector2.zero;
            foreach (Vector2 n in normals) sum += n;
            // A single normal is returned as it is.
            if (normals.Count == 1) return normals[0];
            float agree = normals.Count == 2 ? 1f + Vector2.Dot(normals[0], normals[1]) : 0f;
            // For two unit normals, sum / (1 + dot) projects to exactly 1 on each, so the row
            // meets both offset edges. Perpendicular normals (1,0) and (0,1) give (1,1). Normals
            // more than 120° apart, or three or more, use the plain normalised sum instead.
            if (agree > 0.5f) return sum / agree;           // exact miter
            return sum.sqrMagnitude > 0.01f ? sum.normalized : normals[0];
        }

        // Face normals summed per vertex and turned to face up, then each
        // fan's spokes re-shaded from the ground's own slope at its corner.
        private static void DriftNormals(Field f, Form m, Drift d, List<int> keys, Dictionary<int, int> crest, Dictionary<int, int> spokes, int w)
        {
            // Unnormalised cross products, so larger triangles weigh more in each vertex's sum.
            var sum = new Vector3[d.Verts.Count];
            for (int i = 0; i + 2 < d.Tris.Count; i += 3)
            {
                Vector3 a = d.Verts[d.Tris[i]];
                Vector3 n = Vector3.Cross(d.Verts[d.Tris[i + 1]] - a, d.Verts[d.Tris[i + 2]] - a);
                sum[d.Tris[i]] += n; sum[d.Tris[i + 1]] += n; sum[d.Tris[i + 2]] += n;
            }
            for (int i = 0; i < sum.Length; ++i)
            {
                // Sums pointing down are flipped; a zero sum falls back to straight up.
                Vector3 up = sum[i].y < 0 ? -sum[i] : sum[i];
                d.Normals.Add(up.sqrMagnitude > 1e-8f ? up.normalized : Vector3.up);
            }
            foreach (int key in keys)
            {
                int kx = key / w, kz = key % w;
                float h = m.Corner[kx, kz];
                float sx = Slope(f, m, kx - 1, kz, kx + 1, kz, h);
                float sz = Slope(f, m, kx, kz - 1, kx, kz + 1, h);
                // Each fan or mitre row's first point sits on the tessellation's corner, so it
                // gets the same slope normal that Vertex gives there and shades without a seam.
                for (int j = 0; j < spokes[key]; ++j)
                    d.Normals[crest[key] + j * RowCount] = new Vector3(-sx, 1f, -sz).normalized;
            }
        }

        // Build the Start drift, if this island has one: the strands and
        // their curtains as one renderable mesh, the keep-out discs and the
        // print. Returns the note text.
        private static string LayDrifts(Field f, Form m, FinalAscentStartCamp.EdgePlan plan, Transform ground, Material look)
        {
            // Islands without a plot use seed 0.
            Drift drift = DriftOf(f, m, plan, (uint)(f.Plot != null ? (int)f.Plot.Seed : 0));
            if (drift.Tris.Count == 0) return null;
            // The render lists are copies, so curtain geometry added below never enters
            // drift.Verts or the print.
            var verts = new List<Vector3>(drift.Verts);
            var normals = new List<Vector3>(drift.Normals);
            var uv = new List<Vector2>(verts.Count);
            foreach (Vector3 v in verts) uv.Add(new Vector2(v.x, v.z) * 0.1f);
            var tris = new List<int>(drift.Tris);
            foreach (DriftWall w in drift.Curtains) ScreeCurtain(verts, normals, uv, tris, w.A, w.B, w.Floor);
            StartPrint print = f.Plot != null ? f.Plot.Print : null;
            if (print != null)
            {
                // The print records the count of strand vertices and then their x, y, z, curtains
                // excluded.
                print.Add('g', drift.Verts.Count);
                foreach (Vector3 v in drift.Verts) { print.At('g', v.x); print.At('g', v.y); print.At('g', v.z); }
            }
            // Keep-out discs are added even when no mesh is built.
            f.KeepOut.AddRange(drift.Discs);
            if (look != null)
            {
                var mesh = new Mesh { name = "FA_StartCamp Drift", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.SetTriangles(tris, 0);
                mesh.RecalculateTangents(); mesh.RecalculateBounds(); mesh.UploadMeshData(false);
                var holder = new GameObject(mesh.name) { layer = TerrainLayer };
                holder.transform.SetParent(ground, false);
                holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                holder.AddComponent<MeshRenderer>().sharedMaterial = look;
                holder.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
            return drift.Note;
        }
    }
}
