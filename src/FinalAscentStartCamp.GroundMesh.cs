/*
 * Builds the start camp's ground: a grid of laid cells becomes chunked terrain meshes with skirts
 * hanging off open sides, an optional flat quad under nearby lava, and the drift geometry that
 * slopes away from slab edges toward the ground beyond. LayChunk and MeshHeight split each cell
 * along the same diagonal, so heights sampled later match the mesh that was laid. DriftOf walks
 * the open edges of laid cells and gathers per-corner bookkeeping. It then emits vertex rows per
 * corner, stitches one strip per edge, and adds curtains and hazard discs. MarkScanText and
 * LavaApron return text fragments for a status line, read from the shared _markScan and _markTwin
 * state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Builds the one-line start scan summary from the static _markScan result, the field kind
        /// and style landmark, and the _markTwin flag.
        /// </summary>
        private static string MarkScanText(FinalAscentStartCamp.Field f)
        {
            // A null scan means the start is not in the line, so a fixed message is returned and
            // the field is not read.
            if (_markScan is null)
                return "Start scan: not in the line - doubles rule and hazard discs off.";
            // A negative Oasis or Onsen distance means that feature is absent, so the four
            // branches cover both, either one, or neither.
            string spot = _markScan.Oasis >= 0 && _markScan.Onsen >= 0
                ? $"oasis {_markScan.Oasis} m and onsen {_markScan.Onsen} m behind the front"
                : _markScan.Oasis >= 0 ? $"oasis {_markScan.Oasis} m behind the front"
                : _markScan.Onsen >= 0 ? $"onsen {_markScan.Onsen} m behind the front"
                : "no oasis or onsen";
            StartLandmark landmark = f.Style is not null ? f.Style.Landmark : null;
            // _markTwin takes precedence: the fallback note is shown even when the landmark also
            // has a Twin, and the suffix is empty when there is no style or landmark.
            string excluded = _markTwin
                ? " - landmark replaced by its fallback"
                : landmark is not null && landmark.Twin is not null ? " - landmark kept" : "";
            return $"Start scan: {f.Kind} {spot}, {_markScan.Discs.Count} hazard discs{excluded}.";
        }

        /// <summary>
        /// Tiles the Nx by Nz cell grid into Chunk-sized blocks, lays one mesh object per block
        /// through LayChunk, and returns the total triangle count, skirts included.
        /// </summary>
        private static int Lay(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m,
            Transform holder, Material ground)
        {
            int tris = 0;
            for (int cx0 = 0; cx0 < f.Nx; cx0 += Chunk)
                for (int cz0 = 0; cz0 < f.Nz; cz0 += Chunk)
                    tris += FinalAscentStartCamp.LayChunk(f, m, holder, ground, cx0, cz0);
            return tris;
        }

        /// <summary>
        /// Lays one flat, collidable quad across the field just below the lowest lava surface found
        /// near the front, so the gap under the lava is floored. Returns a status fragment, or an
        /// empty string when no pool qualifies.
        /// </summary>
        private static string LavaApron(FinalAscentStartCamp.Field f, GameObject ground,
            Transform holder, Material look)
        {
            // NaN marks "no pool seen yet", so the first qualifying pool seeds both values instead
            // of being compared with a default.
            float top = float.NaN;
            float minZ = float.NaN;
            bool solo = FinalAscentSolo.FirstDome(f.Plot is not null ? f.Plot.Place : null);
            foreach (Lava pool in ground.GetComponentsInChildren<Lava>(true))
            {
                // In a solo first-dome run, pools under a hidden transform are left out of the
                // search.
                if (solo && FinalAscentSolo.UnderHidden(pool.transform)) continue;
                // Kiln pools get a null box and are skipped, the same as pools with no mesh
                // renderer in their children.
                MeshRenderer box = pool.isKiln ? null : pool.GetComponentInChildren<MeshRenderer>(true);
                if (box == null) continue;
                Bounds b = box.bounds;
                // A bounds of zero or negative width cannot give a usable surface.
                if (b.size.x <= 0f) continue;
                // Only pools whose plan footprint meets the field's x span and the 60 m band
                // starting at the front z (Zf) count.
                if (!FinalAscentStartCamp.Overlaps(b.min.x, b.max.x, b.min.z, b.max.z,
                    f.X0, f.Right, (float)f.Zf, (float)f.Zf + 60f)) continue;
                // Tidal pools use the snapped lip height with the tide lift removed, so the apron
                // does not follow the current tide level.
                float lip = pool.GetComponent<LavaTides>() != null
                    ? FinalAscentExitLip.Snap(b.max.y - FinalAscentStartCamp.TideLift(pool.transform))
                    : b.max.y;
                // The apron sits under the lowest qualifying surface, and it reaches toward the
                // nearest pool edge in z.
                top = float.IsNaN(top) ? lip : Mathf.Min(top, lip);
                minZ = float.IsNaN(minZ) ? b.min.z : Mathf.Min(minZ, b.min.z);
            }
            if (float.IsNaN(top)) return "";

            float dip = top - 0.5f;
            // The apron runs from Z0 to 2 m past the nearest pool edge, but never short of the
            // front: with minZ 130 and Zf 120 it ends at 132, and with minZ 100 it ends at 120.
            float far = Mathf.Max(minZ + 2f, (float)f.Zf);
            var verts = new Vector3[]
            {
                new Vector3(f.X0, dip, f.Z0),
                new Vector3(f.X0, dip, far),
                new Vector3(f.Right, dip, far),
                new Vector3(f.Right, dip, f.Z0),
            };
            var uv = new Vector2[verts.Length];
            var normals = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // World-space UVs at 0.1 per metre repeat the texture every 10 m, matching the
                // chunk meshes and skirt panels.
                uv[i] = new Vector2(verts[i].x, verts[i].z) * 0.1f;
                normals[i] = Vector3.up;
            }
            var mesh = new Mesh
            {
                name = "FA_StartCamp LavaApron",
                vertices = verts,
                normals = normals,
                uv = uv,
                triangles = new int[] { 0, 1, 2, 0, 2, 3 },
            };
            // Tangents need the normals and UVs assigned above; UploadMeshData(false) keeps the
            // mesh data readable on the CPU after upload.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(false);
            // The object goes on TerrainLayer with a MeshCollider on the same mesh, so it renders
            // and collides like the ground chunks.
            var go = new GameObject(mesh.name) { layer = TerrainLayer };
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = look;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            // The fragment starts with a comma because it is appended to an existing status line.
            return $", lava apron at y {dip:F1} up to z {far:F0}";
        }

        /// <summary>
        /// Builds one chunk's mesh from cells cx0..cx1-1 by cz0..cz1-1: two triangles per laid cell
        /// on shared corner vertices, plus skirts on every open side. Returns the triangle count,
        /// and creates no object when nothing was laid.
        /// </summary>
        private static int LayChunk(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m,
            Transform holder, Material ground, int cx0, int cz0)
        {
            // The last chunk is clipped to the grid: with Nx 70 and cx0 64, cx1 is 70 whenever
            // Chunk exceeds 6, so cells 64..69 and corners 64..70 give w = 7.
            int cx1 = Mathf.Min(cx0 + Chunk, f.Nx);
            int cz1 = Mathf.Min(cz0 + Chunk, f.Nz);
            int w = cx1 - cx0 + 1;
            // One slot per corner of the chunk (corners are one more than cells on each axis); -1
            // means that corner has no vertex yet.
            var at = new int[w * (cz1 - cz0 + 1)];
            for (int i = 0; i < at.Length; i++)
                at[i] = -1;

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // Stone or plate fields use SkirtStone as the skirt depth; every other field hangs 30
            // m skirts.
            float skirt = f.Stone || f.Plates ? FinalAscentStartCamp.SkirtStone : 30f;

            for (int cx = cx0; cx < cx1; cx++)
            {
                for (int cz = cz0; cz < cz1; cz++)
                {
                    if (!m.Laid[cx, cz]) continue;

                    // Vertex deduplicates through the at array, so neighbouring cells in this
                    // chunk share corner vertices and smooth normals. Corners on a chunk border
                    // are duplicated in the next chunk.
                    int i00 = FinalAscentStartCamp.Vertex(f, m, at, w, cx0, cz0, cx, cz, verts, normals, uv);
                    int i10 = FinalAscentStartCamp.Vertex(f, m, at, w, cx0, cz0, cx + 1, cz, verts, normals, uv);
                    int i11 = FinalAscentStartCamp.Vertex(f, m, at, w, cx0, cz0, cx + 1, cz + 1, verts, normals, uv);
                    int i01 = FinalAscentStartCamp.Vertex(f, m, at, w, cx0, cz0, cx, cz + 1, verts, normals, uv);

                    // The diagonal runs round a snapped corner.
                    bool swung = m.Snap[cx] == cz + 1 && m.Snap[cx + 1] == cz;
                    // The normal split uses diagonal i00–i11, giving (i00,i01,i11) and
                    // (i00,i11,i10). The swung split uses diagonal i10–i01, giving (i00,i01,i10)
                    // and (i10,i01,i11). MeshHeight picks triangles the same way.
                    tris.Add(i00); tris.Add(i01); tris.Add(swung ? i10 : i11);
                    tris.Add(swung ? i10 : i00); tris.Add(swung ? i01 : i11); tris.Add(swung ? i11 : i10);

                    // A side gets a skirt when its neighbour is off the grid, or is neither laid
                    // nor hidden. The edge endpoints go round the cell in one direction, as in
                    // DriftOf.
                    if (FinalAscentStartCamp.Open(f, m, cx - 1, cz))
                        FinalAscentStartCamp.Hang(verts, normals, uv, tris,
                            FinalAscentStartCamp.Point(f, m, cx, cz + 1), FinalAscentStartCamp.Point(f, m, cx, cz), skirt);
                    if (FinalAscentStartCamp.Open(f, m, cx + 1, cz))
                        FinalAscentStartCamp.Hang(verts, normals, uv, tris,
                            FinalAscentStartCamp.Point(f, m, cx + 1, cz), FinalAscentStartCamp.Point(f, m, cx + 1, cz + 1), skirt);
                    if (FinalAscentStartCamp.Open(f, m, cx, cz - 1))
                        FinalAscentStartCamp.Hang(verts, normals, uv, tris,
                            FinalAscentStartCamp.Point(f, m, cx, cz), FinalAscentStartCamp.Point(f, m, cx + 1, cz), skirt);
                    if (FinalAscentStartCamp.Open(f, m, cx, cz + 1))
                        FinalAscentStartCamp.Hang(verts, normals, uv, tris,
                            FinalAscentStartCamp.Point(f, m, cx + 1, cz + 1), FinalAscentStartCamp.Point(f, m, cx, cz + 1), skirt);
                }
            }

            // An all-empty chunk creates no mesh or GameObject and adds nothing to Lay's total.
            if (tris.Count == 0) return 0;
            var mesh = new Mesh
            {
                name = $"FA_StartCamp {cx0 / FinalAscentStartCamp.Chunk},{cz0 / FinalAscentStartCamp.Chunk}",
                indexFormat = IndexFormat.UInt32,
            };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(false);
            var go = new GameObject(mesh.name) { layer = TerrainLayer };
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = ground;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            // The count includes skirt triangles, not just ground cells.
            return tris.Count / 3;
        }

        /// <summary>
        /// Returns the chunk-local vertex index for grid corner (cx, cz), creating it on first use
        /// with its position, a height-field normal and a world-space UV.
        /// </summary>
        private static int Vertex(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, int[] at, int w,
            int cx0, int cz0, int cx, int cz, List<Vector3> verts, List<Vector3> normals, List<Vector2> uv)
        {
            // Row-major local index: with w = 7, corner (cx0+2, cz0+3) maps to 2 + 3·7 = 23.
            int k = cx - cx0 + (cz - cz0) * w;
            if (at[k] >= 0) return at[k];

            Vector3 p = FinalAscentStartCamp.Point(f, m, cx, cz);
            at[k] = verts.Count;
            verts.Add(p);
            // One-sided differences where a neighbour corner is missing.
            float nx = -FinalAscentStartCamp.Slope(f, m, cx - 1, cz, cx + 1, cz, p.y);
            float nz = -FinalAscentStartCamp.Slope(f, m, cx, cz - 1, cx, cz + 1, p.y);
            // Slope gives the height change per metre along x and along z, so (−dh/dx, 1, −dh/dz)
            // is the surface normal before normalising. A flat neighbourhood gives straight up.
            normals.Add(new Vector3(nx, 1f, nz).normalized);
            uv.Add(new Vector2(p.x, p.z) * 0.1f);
            return at[k];
        }

        /// <summary>
        /// The corner's x and height come from the grid, but a corner in its column's Snap row
        /// takes that column's FrontZ instead of the grid z.
        /// </summary>
        private static Vector3 Point(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, int cx, int cz)
        {
            float z = m.Snap[cx] == cz ? m.FrontZ[cx] : f.CornerZ(cz);
            return new Vector3(f.CornerX(cx), m.Corner[cx, cz], z);
        }

        /// <summary>
        /// Returns NaN for corners outside 0..Nx by 0..Nz; a stored NaN height also reads as
        /// missing to Slope.
        /// </summary>
        private static float CornerAt(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, int cx, int cz)
        {
            return cx < 0 || cz < 0 || cx > f.Nx || cz > f.Nz ? float.NaN : m.Corner[cx, cz];
        }

        /// <summary>
        /// Height difference from corner a to corner b per metre, assuming 4 m corner spacing. Both
        /// present: a 10, b 12 gives (12−10)/8 = 0.25. Only b present: (12−h)/4, using this
        /// vertex's own height h for a. Neither present: 0.
        /// </summary>
        private static float Slope(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m,
            int ax, int az, int bx, int bz, float h)
        {
            float a = FinalAscentStartCamp.CornerAt(f, m, ax, az);
            float b = FinalAscentStartCamp.CornerAt(f, m, bx, bz);
            bool hasA = !float.IsNaN(a);
            bool hasB = !float.IsNaN(b);
            float g = (hasA ? 4f : 0f) + (hasB ? 4f : 0f);
            return g > 0f ? ((hasB ? b : h) - (hasA ? a : h)) / g : 0f;
        }

        /// <summary>
        /// Hidden cells count as closed, so no skirt or drift edge faces them even though they are
        /// not laid.
        /// </summary>
        private static bool Open(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, int x, int z)
        {
            return x < 0 || z < 0 || x >= f.Nx || z >= f.Nz || (!m.Laid[x, z] && !m.Hidden[x, z]);
        }

        /// <summary>
        /// Drops a wall of the given depth straight down from the edge. It is built as two panels
        /// with opposite winding, so it shows from both sides.
        /// </summary>
        private static void Hang(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv,
            List<int> tris, Vector3 from, Vector3 to, float depth)
        {
            Vector3 down = Vector3.down * depth;
            FinalAscentStartCamp.Panel(verts, normals, uv, tris, from, to, to + down, from + down);
            FinalAscentStartCamp.Panel(verts, normals, uv, tris, to, from, from + down, to + down);
        }

        /// <summary>
        /// Adds a flat quad a-b-c-d with its own four vertices and one face normal from the a-b-c
        /// corner. Panels share no vertices with the ground or each other, so they stay hard-edged.
        /// </summary>
        private static void Panel(List<Vector3> verts, List<Vector3> normals, List<Vector2> uv,
            List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            int first = verts.Count;
            foreach (var q in new[] { a, b, c, d })
            {
                verts.Add(q);
                normals.Add(n);
                // Walls use x+z as the horizontal texture axis and height as the vertical axis, at
                // the same 10 m repeat as the ground.
                uv.Add(new Vector2(q.x + q.z, q.y) * 0.1f);
            }
            tris.Add(first); tris.Add(first + 1); tris.Add(first + 2);
            tris.Add(first); tris.Add(first + 2); tris.Add(first + 3);
        }

        /// <summary>
        /// Samples the laid mesh height and face normal at (px, pz) on the same triangle LayChunk
        /// emits there. Falls back to Ground (with normal left straight up) off the grid, on unlaid
        /// cells, or on near-vertical faces.
        /// </summary>
        private static float MeshHeight(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m,
            float px, float pz, uint seed, out Vector3 normal)
        {
            // Cells are 4 m square from the field origin; the floor keeps points left of or behind
            // the origin at negative indices, which fail the range checks below.
            int cx = Mathf.FloorToInt((px - f.X0) / 4f);
            int cz = Mathf.FloorToInt((pz - f.Z0) / 4f);
            normal = Vector3.up;
            int row = -1;
            if (cx >= 0 && cx < f.Nx)
            {
                // The row line across cell cx bows round a snapped corner.
                float t = (px - f.CornerX(cx)) / 4f;
                // Snapped corners can pull a row boundary into a neighbouring grid row, so rows
                // cz−1 to cz+1 are tested against the bowed lines, and the first whose span holds
                // pz wins.
                for (int k = cz - 1; k <= cz + 1 && row < 0; k++)
                    if (k >= 0 && k < f.Nz && pz >= FinalAscentStartCamp.RowZ(f, m, cx, k, t) && pz < FinalAscentStartCamp.RowZ(f, m, cx, k + 1, t))
                        row = k;
            }
            if (row < 0 || !m.Laid[cx, row]) return FinalAscentStartCamp.Ground(f, m, px, pz, seed);

            Vector3 p00 = FinalAscentStartCamp.Point(f, m, cx, row);
            Vector3 p10 = FinalAscentStartCamp.Point(f, m, cx + 1, row);
            Vector3 p11 = FinalAscentStartCamp.Point(f, m, cx + 1, row + 1);
            Vector3 p01 = FinalAscentStartCamp.Point(f, m, cx, row + 1);
            Vector3 t0, t1, t2;
            // This matches LayChunk's swung split. Each branch tests whether the point lies on the
            // same side of the diagonal as the corner off that diagonal (p00 or p01), and a point
            // exactly on the diagonal takes that triangle.
            if (m.Snap[cx] == row + 1 && m.Snap[cx + 1] == row)
            {
                bool upper = FinalAscentStartCamp.Side(p10, p01, px, pz) * FinalAscentStartCamp.Side(p10, p01, p00.x, p00.z) >= 0f;
                t0 = upper ? p00 : p10;
                t1 = p01;
                t2 = upper ? p10 : p11;
            }
            else
            {
                bool upper = FinalAscentStartCamp.Side(p00, p11, px, pz) * FinalAscentStartCamp.Side(p00, p11, p01.x, p01.z) >= 0f;
                t0 = p00;
                t1 = upper ? p01 : p11;
                t2 = upper ? p11 : p10;
            }

            // The face normal is flipped to point up whatever the vertex order. A vertical or
            // degenerate face (y component at most 1e-6) cannot be solved for height, so Ground is
            // used.
            Vector3 c = Vector3.Cross(t1 - t0, t2 - t0);
            if (c.y < 0f) c = -c;
            if (c.y <= 1e-6f) return FinalAscentStartCamp.Ground(f, m, px, pz, seed);
            normal = c.normalized;
            // Solves the plane c·(P − t0) = 0 for y at the sample point.
            return t0.y - (c.x * (px - t0.x) + c.z * (pz - t0.z)) / c.y;
        }

        /// <summary>
        /// The z of row line k at fraction t (0 at column x, 1 at x+1), interpolated between the
        /// two corner z values, each taking FrontZ when snapped.
        /// </summary>
        private static float RowZ(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, int x, int k, float t)
        {
            float a = m.Snap[x] == k ? m.FrontZ[x] : f.CornerZ(k);
            float b = m.Snap[x + 1] == k ? m.FrontZ[x + 1] : f.CornerZ(k);
            return a + (b - a) * t;
        }

        /// <summary>
        /// Plan-view cross product of (to − from) and (p − from): its sign tells which side of the
        /// line the point is on, and it is zero on the line.
        /// </summary>
        private static float Side(Vector3 from, Vector3 to, float px, float pz)
        {
            return (to.x - from.x) * (pz - from.z) - (to.z - from.z) * (px - from.x);
        }

        /// <summary>
        /// Builds the drift ring for plate fields: for every open side of a laid cell near the
        /// front it hangs rows of vertices falling away from the edge, stitches them into strips
        /// with curtains below, and drops hazard discs along them. Other field types get an empty
        /// Drift.
        /// </summary>
        private static FinalAscentStartCamp.Drift DriftOf(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m,
            FinalAscentStartCamp.EdgePlan plan, uint seed)
        {
            var driftRing = new FinalAscentStartCamp.Drift();
            if (!f.Plates || f.Stone || FinalAscentStartCamp.SoftJoins(f))
                return driftRing;

            // Corner keys pack (x, z) as x·w + z with w = Nz+1: with Nz 50, corner (3, 7) is 160,
            // and 160 / 51 = 3, 160 % 51 = 7.
            int w = f.Nz + 1;
            var rings = new Dictionary<int, List<Vector2>>();
            var spread = new Dictionary<int, float>();
            var scree = new HashSet<int>();
            var edgeX = new List<int>();
            var edgeZ = new List<int>();
            var normal = new List<Vector2>();
            for (int x = 0; x < f.Nx; x++)
                for (int z = 0; z < f.Nz; z++)
                {
                    if (!m.Laid[x, z]) continue;
                    // Only cells no more than 48 m behind the front line Zf take part.
                    if (f.Z(z) < f.Zf - 48f) continue;
                    for (int i = 0; i < 4; i++)
                    {
                        int nx = i == 0 ? x - 1 : i == 1 ? x + 1 : x;
                        int nz = i == 2 ? z - 1 : i == 3 ? z + 1 : z;
                        // Unlike LayChunk's skirts, sides on the grid boundary get no drift edge.
                        if (nx < 0 || nz < 0 || nx >= f.Nx || nz >= f.Nz) continue;
                        if (!FinalAscentStartCamp.Open(f, m, nx, nz)) continue;     // joined Start runs, no edge here
                        if (i == 3 && plan is not null && plan.Scree is not null
                            && plan.Scree[x] && plan.Scree[x + 1]) continue;       // upper slab ring left onto scree
                        // Endpoints follow LayChunk's skirt order round the cell, so nrm, the edge
                        // direction turned a quarter turn, points out toward the open neighbour.
                        // For the z−1 side, (x,z) to (x+1,z) gives (0, −1).
                        int e0x = i == 1 || i == 3 ? x + 1 : x;
                        int e0z = i == 0 || i == 3 ? z + 1 : z;
                        int e1x = i == 1 || i == 2 ? x + 1 : x;
                        int e1z = i == 1 || i == 3 ? z + 1 : z;
                        Vector3 p0 = FinalAscentStartCamp.Point(f, m, e0x, e0z);
                        Vector3 p1 = FinalAscentStartCamp.Point(f, m, e1x, e1z);
                        float low = Mathf.Min(p0.y, p1.y);

                        float own = f.Own[nx, nz];
                        // Bank is how far the drift must fall: 10 m over unseen (NaN) ground,
                        // otherwise the drop to the neighbour's own height plus 1.5, clamped to
                        // 2.5..10. With low 20 and own 15 that is 6.5; with own 19.5 it is 2.5.
                        float bank = float.IsNaN(own) ? 10f
                            : Mathf.Clamp(low - own + 1.5f, 2.5f, 10f);

                        Vector2 nrm = new Vector2(p1.z - p0.z, p0.x - p1.x).normalized;

                        // Each edge adds its normal to both end corners and raises their spread to
                        // its bank. A corner touching any edge over unseen ground is marked as
                        // scree.
                        foreach (int key in new[] { e0x * w + e0z, e1x * w + e1z })
                        {
                            if (!rings.TryGetValue(key, out List<Vector2> list))
                            {
                                list = new List<Vector2>();
                                rings[key] = list;
                                spread[key] = bank;
                            }
                            list.Add(nrm);
                            spread[key] = Mathf.Max(spread[key], bank);
                            if (float.IsNaN(own))
                                scree.Add(key);
                        }
                        // edgeX holds each edge's start key and edgeZ its end key, in the order
                        // the edges were found.
                        edgeX.Add(e0x * w + e0z);
                        edgeZ.Add(e1x * w + e1z);
                        normal.Add(nrm);
                        driftRing.Gaps += float.IsNaN(own) ? 1 : 0;
                        // Gaps counts edges over unseen ground; Covered counts edges whose
                        // neighbour ground sits no more than 1 m below the edge's lower end.
                        driftRing.Covered += !float.IsNaN(own) && own >= low - 1f ? 1 : 0;
                    }
                }

            driftRing.Edges = edgeX.Count;
            if (driftRing.Edges == 0)
                return driftRing;

            var keys = new List<int>(rings.Keys);
            // Sorting the keys makes vertex order the same from run to run instead of following
            // dictionary order.
            keys.Sort();
            var outer = new Dictionary<int, List<int>>();   // ring key -> edges ending there
            var inner = new Dictionary<int, List<int>>();
            // inner maps a corner to the edges starting there, and outer to the edges ending
            // there; a corner is on at most two edges per grid direction pair.
            for (int e = 0; e < edgeX.Count; e++)
            {
                FinalAscentStartCamp.Add(inner, edgeX[e], e);
                FinalAscentStartCamp.Add(outer, edgeZ[e], e);
            }

            // oRow[e] will hold the first vertex of the row at edge e's start corner, and iRow[e]
            // the row at its end corner. The edge loop below stitches between them.
            var oRow = new int[edgeX.Count];
            var iRow = new int[edgeX.Count];
            var cornCount = new Dictionary<int, int>();
            var bodyRow = new Dictionary<int, int>();
            var browSpan = new Dictionary<int, float>();
            var driftStarts = new List<int>();
            foreach (int key in keys)
            {
                Vector3 p = FinalAscentStartCamp.Point(f, m, key / w, key % w);
                bool loose = scree.Contains(key);
                // Two noise octaves at 9 m and DriftScaleWide, weighted 0.65 and 0.35, each
                // remapped by 2n−1, vary the drift per corner.
                float sway = 0.65f * (2f * FinalAscentSummitScree.Noise(p.x / 9f, p.z / 9f, seed ^ 0x5A09u) - 1f)
                    + 0.35f * (2f * FinalAscentSummitScree.Noise(p.x / FinalAscentStartCamp.DriftScaleWide, p.z / FinalAscentStartCamp.DriftScaleWide, seed ^ 0x5A0Bu) - 1f);
                // reach is the vertical fall (varied only on scree), run the horizontal distance
                // at 0.8 fall per metre, and dive the extra plunge: 26 m on scree, 2.5 m
                // elsewhere. Non-scree with spread 6.5 and any sway: run is 8.125·(1+0.35·sway).
                float reach = spread[key] * (loose ? 1f + 0.35f * sway : 1f);
                float run = reach / 0.8f * (1f + 0.35f * sway);
                float dive = loose ? 26f : 2.5f;
                float wander = 1.5f * (2f * FinalAscentSummitScree.Noise(p.x / 9f, p.z / 9f, seed ^ FinalAscentStartCamp.DriftWanderSalt) - 1f);

                // browSpan equals the horizontal distance of a row's last vertex in DriftRow,
                // where e = 1 and back = 1.
                browSpan[key] = run + dive / 1.43f;
                List<int> frontEdges, backEdges;
                inner.TryGetValue(key, out frontEdges);
                outer.TryGetValue(key, out backEdges);

                int drift = driftRing.Verts.Count;
                cornCount[key] = drift;
                // A convex corner, with one edge arriving, one leaving and Turns true, gets a fan
                // of four rows swept from the arriving edge's normal to the leaving edge's normal,
                // closing the gap between their strips.
                if (frontEdges is not null && backEdges is not null && frontEdges.Count == 1
                    && backEdges.Count == 1 && FinalAscentStartCamp.Turns(f, m, edgeX, edgeZ, w, backEdges[0], frontEdges[0]))
                {
                    for (int s = 0; s <= 3; s++)
                    {
                        Vector2 d = Vector2.Lerp(normal[backEdges[0]], normal[frontEdges[0]], s / 3f).normalized;
                        FinalAscentStartCamp.DriftRow(driftRing, p, d, reach, run, dive, wander, loose, seed, 0f);
                    }
                    for (int r = 0; r < 3; r++)
                        FinalAscentStartCamp.Strip(driftRing, drift + r * FinalAscentStartCamp.RowCount,
                            drift + (r + 1) * FinalAscentStartCamp.RowCount, true);
                    // The arriving edge stitches to the first fan row and the leaving edge to the
                    // last, so fan and edge strips meet without gaps.
                    iRow[backEdges[0]] = drift;
                    oRow[frontEdges[0]] = drift + 3 * FinalAscentStartCamp.RowCount;
                    bodyRow[key] = 4;
                    driftStarts.Add(drift);
                    for (int s = 0; s <= 3; s++)
                    {
                        Vector2 d = Vector2.Lerp(normal[backEdges[0]], normal[frontEdges[0]], s / 3f).normalized;
                        FinalAscentStartCamp.DriftDiscs(f, m, driftRing, p, d, browSpan[key], 0.35f);
                    }
                }
                else if (rings[key].Count == 1)
                {
                    int first = backEdges != null ? backEdges[0] : frontEdges[0];
                    Vector3 ea = FinalAscentStartCamp.Point(f, m, edgeX[first] / w, edgeX[first] % w);
                    Vector3 ec = FinalAscentStartCamp.Point(f, m, edgeZ[first] / w, edgeZ[first] % w);
                    // The direction points beyond the corner along the edge: forward past the end
                    // when the corner ends the edge, backward past the start when it starts it.
                    Vector2 d = backEdges == null
                        ? new Vector2(ea.x - ec.x, ea.z - ec.z).normalized
                        : new Vector2(ec.x - ea.x, ec.z - ea.z).normalized;
                    for (int s = 0; s <= 3; s++)
                    {
                        Vector2 rim = Vector2.Lerp(normal[first], d, s / 3f).normalized;
                        // steep grows from 0 to ScreeTan across the four rows, capping each row at
                        // p.y − steep·r so the wrap falls faster toward the edge direction.
                        FinalAscentStartCamp.DriftRow(driftRing, p, rim, reach, run, dive, wander, loose, seed, FinalAscentStartCamp.ScreeTan * s / 3f);
                    }
                    for (int r = 0; r < 3; r++)
                        FinalAscentStartCamp.Strip(driftRing, drift + r * FinalAscentStartCamp.RowCount,
                            drift + (r + 1) * FinalAscentStartCamp.RowCount, true);
                    if (backEdges == null) oRow[first] = drift;
                    else iRow[first] = drift;
                    bodyRow[key] = 4;
                    driftStarts.Add(drift);

                    // The open rim drops as one wall below the ring's lowest point.
                    int edge = drift + 3 * FinalAscentStartCamp.RowCount;
                    // edge + RowCount − 1 is the last vertex of the fan's last row; the wall's
                    // floor is 6 m under it.
                    float floor = driftRing.Verts[edge + FinalAscentStartCamp.RowCount - 1].y - 6f;
                    for (int i = 0; i + 1 < FinalAscentStartCamp.RowCount; i++)
                        driftRing.Curtains.Add(new FinalAscentStartCamp.DriftWall
                        {
                            A = driftRing.Verts[edge + i],
                            B = driftRing.Verts[edge + i + 1],
                            Floor = floor
                        });

                    for (int s = 0; s <= 3; s++)
                    {
                        Vector2 rim = Vector2.Lerp(normal[first], d, s / 3f).normalized;
                        FinalAscentStartCamp.DriftDiscs(f, m, driftRing, p, rim, browSpan[key], 0.35f);
                    }
                }
                else
                {
                    // Straight runs, concave corners and corners with more edges share a single
                    // mitred row that every touching edge stitches to.
                    FinalAscentStartCamp.DriftRow(driftRing, p, FinalAscentStartCamp.Mitre(rings[key]), reach, run, dive, wander, loose, seed, 0f);
                    bodyRow[key] = 1;
                    foreach (int e in backEdges ?? new List<int>()) iRow[e] = drift;
                    foreach (int e in frontEdges ?? new List<int>()) oRow[e] = drift;
                }
                // Low and High track the shallowest fall and the deepest fall plus dive over all
                // corners, and Reach the widest horizontal span, for the note.
                driftRing.Low = Mathf.Min(driftRing.Low, reach);
                driftRing.High = Mathf.Max(driftRing.High, reach + dive);
                driftRing.Reach = Mathf.Max(driftRing.Reach, browSpan[key]);
            }

            // Each edge gets an unflipped strip between its two corner rows, a curtain under their
            // far ends, and discs from the midpoint of the rows' first vertices, with no spread.
            for (int e = 0; e < edgeX.Count; e++)
            {
                int a = oRow[e];
                int b = iRow[e];
                FinalAscentStartCamp.Strip(driftRing, a, b, false);
                FinalAscentStartCamp.Foot(driftRing, a, b);
                FinalAscentStartCamp.DriftDiscs(f, m, driftRing,
                    (driftRing.Verts[a] + driftRing.Verts[b]) * 0.5f, normal[e],
                    (browSpan[edgeX[e]] + browSpan[edgeZ[e]]) * 0.5f, 0f);
            }
            // Fan strips need their own curtains under each pair of neighbouring rows, since the
            // edge loop only covers edge strips.
            foreach (int drift in driftStarts)
                for (int r = 0; r < 3; r++)
                    FinalAscentStartCamp.Foot(driftRing, drift + r * FinalAscentStartCamp.RowCount, drift + (r + 1) * FinalAscentStartCamp.RowCount);

            // Normals are computed last, after every vertex and triangle exists.
            FinalAscentStartCamp.DriftNormals(f, m, driftRing, keys, cornCount, bodyRow, w);

            driftRing.Note = $"Start drifts: {driftRing.Edges} slab-table edges ({driftRing.Gaps} over ground the band does not see, " +
                $"{driftRing.Edges - driftRing.Gaps - driftRing.Covered} over lower own ground, {driftRing.Covered} against own ground), " +
                $"{driftRing.Low:F1}..{driftRing.High:F1} m down, reach up to {driftRing.Reach:F0} m, {driftRing.Verts.Count} vertices.";
            return driftRing;
        }

        /// <summary>
        /// Vertices per drift row: seven easing out to the full run and two more plunging by dive.
        /// Rows sit back to back in Verts, so a row starting at index s ends at s + 8.
        /// </summary>
        private static int RowCount => 9;

        /// <summary>
        /// Drops hard rock discs every 4 m along dir, centred at 2, 6, 10… m, while the step start
        /// is under run, skipping points on laid cells. With run 9.87 and spread 0.35, discs fall
        /// at 2, 6 and 10 m with radii 3.5, 3.5 and 4.5.
        /// </summary>
        private static void DriftDiscs(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, FinalAscentStartCamp.Drift d,
            Vector3 p, Vector2 dir, float run, float spread)
        {
            for (int i = 0; 4f * i < run; i++)
            {
                float r = 4f * (i + 0.5f);
                float x = p.x + dir.x * r;
                float z = p.z + dir.y * r;
                if (!FinalAscentStartCamp.LaidAt(f, m, x, z))
                    d.Discs.Add(new FinalAscentStartCamp.Spot
                    {
                        X = x,
                        Z = z,
                        R = Mathf.Max(3.5f, spread * r + 1f),
                        Rock = true,
                        Hard = true
                    });
            }
        }

        /// <summary>
        /// Appends value to the list under key, creating a list of capacity 1 on first use.
        /// </summary>
        private static void Add(Dictionary<int, List<int>> map, int key, int value)
        {
            if (!map.TryGetValue(key, out List<int> list))
            {
                list = new List<int>(1);
                map[key] = list;
            }
            list.Add(value);
        }

        /// <summary>
        /// Plan cross product of the arriving edge (mid to core) and the step from core to the far
        /// end of the leaving edge. Edges run round cells so that a convex turn gives a positive
        /// value: (4,0) then (0,4) gives 16. Values up to 0.1 count as straight or concave.
        /// </summary>
        private static bool Turns(FinalAscentStartCamp.Field f, FinalAscentStartCamp.Form m, List<int> from, List<int> to, int w, int came, int went)
        {
            Vector3 mid = FinalAscentStartCamp.Point(f, m, from[came] / w, from[came] % w);
            Vector3 core = FinalAscentStartCamp.Point(f, m, to[came] / w, to[came] % w);
            Vector3 arr = FinalAscentStartCamp.Point(f, m, to[went] / w, to[went] % w);
            float cross = (core.x - mid.x) * (arr.z - core.z) - (core.z - mid.z) * (arr.x - core.x);
            return cross > 0.1f;
        }

        /// <summary>
        /// Appends RowCount vertices from p along dir. Note the parameter roles as called: drop is
        /// the vertical fall, reach the horizontal run, dive the plunge after the ease, wander a
        /// sideways offset scaled by e, and open selects the scree ease curve.
        /// </summary>
        private static void DriftRow(FinalAscentStartCamp.Drift d, Vector3 p, Vector2 dir,
            float drop, float reach, float dive, float wander, bool open, uint seed, float steep = 0f)
        {
            Vector2 lat = new Vector2(-dir.y, dir.x).normalized;
            for (int i = 0; i < FinalAscentStartCamp.RowCount; i++)
            {
                // i 0..6 eases e from 0 to 1; i 7 and 8 keep e at 1 and add back 0.5 and 1,
                // pushing out dive/1.43 per unit of back and down by dive.
                float e = Mathf.Min(1f, i / 6f);
                float back = i > 6 ? (i - 6) / 2f : 0f;
                float r = reach * e + dive / 1.43f * back;
                float x = p.x + dir.x * r + lat.x * wander * e;
                float z = p.z + dir.y * r + lat.y * wander * e;
                // 4e(1−e) is zero at both ends of the ease and 1 at its middle, so the noise
                // ripple leaves the edge vertex and the fully fallen vertices untouched.
                float sway = 0.6f
                    * (2f * FinalAscentSummitScree.Noise(x / 5f, z / 5f, seed ^ 0x5A0Au) - 1f) * 4f * e * (1f - e);
                float k = open ? e * e * (2f - e) : FinalAscentSummitScree.Smooth(e);
                // The min keeps each vertex at or below the steep cap line p.y − steep·r; with
                // steep 0 that cap is p.y itself.
                d.Verts.Add(new Vector3(x, Mathf.Min(p.y - drop * k - dive * back + sway, p.y - steep * r), z));
            }
        }

        /// <summary>
        /// Joins two parallel rows starting at a and b into RowCount−1 quads, two triangles each.
        /// </summary>
        private static void Strip(FinalAscentStartCamp.Drift d, int a, int b, bool upward)
        {
            for (int i = 0; i + 1 < FinalAscentStartCamp.RowCount; i++)
            {
                FinalAscentStartCamp.AddTri(d, a + i, b + i, b + i + 1, upward);
                FinalAscentStartCamp.AddTri(d, a + i, b + i + 1, a + i + 1, upward);
            }
        }

        /// <summary>
        /// Plan-view winding test: with upward set, triangles flat in plan are dropped and the rest
        /// are reordered, so every kept triangle has the same winding seen from above.
        /// </summary>
        private static void AddTri(FinalAscentStartCamp.Drift d, int i, int j, int k, bool upward)
        {
            Vector3 a = d.Verts[i];
            float cross = (d.Verts[j].z - a.z) * (d.Verts[k].x - a.x) - (d.Verts[j].x - a.x) * (d.Verts[k].z - a.z);
            if (upward && Mathf.Abs(cross) < 1e-6f) return;     // edge-on flat: useless for grounding
            bool flip = upward && cross < 0f;
            d.Tris.Add(i);
            d.Tris.Add(flip ? k : j);
            d.Tris.Add(flip ? j : k);
        }

        /// <summary>
        /// Hangs a curtain between the last vertices of two rows, down to 6 m below the lower of
        /// the two.
        /// </summary>
        private static void Foot(FinalAscentStartCamp.Drift d, int a, int b)
        {
            Vector3 A = d.Verts[a + FinalAscentStartCamp.RowCount - 1];
            Vector3 B = d.Verts[b + FinalAscentStartCamp.RowCount - 1];
            d.Curtains.Add(new FinalAscentStartCamp.DriftWall { A = A, B = B, Floor = Mathf.Min(A.y, B.y) - 6f });
        }

        /// <summary>
        /// Averages outward normals into one row direction. For two normals, dividing the sum by 1
        /// + cos θ gives a vector whose projection on each normal is 1, so the row clears both
        /// edges fully: (1,0) and (0,1) give (1,1). Angles of 120° or more fall back to the unit
        /// sum, or to the first normal when the sum nearly cancels.
        /// </summary>
        private static Vector2 Mitre(List<Vector2> normals)
        {
            Vector2 sum = Vector2.zero;
            foreach (Vector2 n in normals)
                sum += n;
            if (normals.Count == 1) return normals[0];
            float dot = normals.Count == 2 ? 1f + Vector2.Dot(normals[0], normals[1]) : 0f;
            if (dot > 0.5f) return sum / dot;
            return sum.sqrMagnitude > 0.01f ? sum.normalized : normals[0];
        }
    }
}
