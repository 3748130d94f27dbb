using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Peak;

namespace TrueFinalAscent
{
    /// <summary>
    /// The black sea beside the Final Ascent: a horizontal sheet of the Ascent's own dark material, built over a
    /// grid from the ground the previous block leaves under its footprint. Open water is flooded in from the
    /// edges, hollows it cannot reach stay dry, and the sheet's UVs follow the visual's original planar projection.
    /// </summary>
    internal static partial class FinalAscentNadirSea
    {
        private const string Tag = "[FinalAscent]";

        private const float Cell = 4f;
        private const float Depth = 300f;
        private const float Above = 1f;
        private const float LipAbove = 120f;
        private const float Crown = 2f;
        private const float HalfWidth = 350f;
        private const float FarZ = 566f;
        private const float NearZ = -24f;
        private const float Wobble = 14f;
        private const float NearWobble = 8f;
        private const float ShoreBias = 3f;
        private const float LandMin = 0.05f;
        private const int Budget = 256;
        private static readonly string[] ShoreHolders = { "FA_GloomLip", "FA_CalderaLip" };
        private static readonly RaycastHit[] Downs = new RaycastHit[64];

        /// <summary>Opens the sea for one level; null where it is not ours to build.</summary>
        internal static Job Begin(GameObject root, MeshRenderer look, Vector3 shift, bool turned = false)
        {
            MeshFilter filter = look != null ? look.GetComponent<MeshFilter>() : null;
            if (root == null || filter == null) return null;

            var job = new Job();
            job.Root = root.transform;
            job.Look = look;
            job.Shift = shift;
            job.Turned = turned;
            job.Y = look.transform.position.y - shift.y;
            job.Salt = (uint)FinalAscentGeneration.StableHash("nadirsea|" + root.name);
            // Half a grid is HalfWidth plus the full wobble plus two spare cells: -(350+14+8) =
            // -372, so Nx = 186+1 = 187 columns, running -372..372.
            job.X0 = -(HalfWidth + Wobble + 2f * Cell);
            // Snapped to whole cells: (-24 - 16)/4 = -10, so Z0 = -40.
            job.Z0 = Mathf.Floor((NearZ - 2f * NearWobble) / Cell) * Cell;
            job.Mask = LayerMask.GetMask("Terrain", "Map", "Default");
            job.Far = FarZ + Mathf.Max(0f, FinalAscentGrow.Back(PlaceOf(root)).z);

            job.Nx = Mathf.RoundToInt(-2f * job.X0 / Cell) + 1;
            // Reaches past the far edge by the wobble plus 8 spare. Example: with Far 566,
            // (566+14+8+40)/4 = 157, so Nz = 158.
            job.Nz = Mathf.CeilToInt((job.Far + Wobble + 8f - job.Z0) / Cell) + 1;
            job.Top = new float[job.Nx * job.Nz];
            // NaN means "not read"; Field treats such vertices as open water.
            for (int i = 0; i < job.Top.Length; i++) job.Top[i] = float.NaN;

            UvOf(filter, look.transform, job);

            float span = Cell * (job.Nz - 1) / 2f;
            // The box is centred 90 below the plane in y and halfway along the grid in z; size is
            // passed as half-extents to OverlapBox.
            Vector3 here = World(job, new Vector3(0f, job.Y - 90f, job.Z0 + span));
            Vector3 size = new Vector3(-job.X0 + Cell, Depth - 90f, span + Cell);
            bool[] ruled = new bool[job.Top.Length];
            float minY = float.PositiveInfinity;
            float maxZ = float.NegativeInfinity;

            foreach (Collider one in Physics.OverlapBox(
                         here,
                         size,
                         Quaternion.identity, job.Mask, QueryTriggerInteraction.Ignore))
            {
                int kind = KindOf(one, job.Root);
                if (kind == 0) continue;
                // A wall whose bottom is more than 1 above the plane cannot reach under it and is
                // not read.
                if (kind == 1 && one.bounds.min.y - shift.y > job.Y + 1f) continue;
                // A collider that the box query returns more than once is only counted once.
                if (!job.Shore.Add(one)) continue;

                Bounds box = one.bounds;
                if (kind == 2) job.Lips.Add(one);
                // The box in the grid's own frame (a turned copy mirrors x and z).
                Vector3 la = Local(job, box.min), lb = Local(job, box.max);
                Vector3 lmin = Vector3.Min(la, lb), lmax = Vector3.Max(la, lb);
                minY = Mathf.Min(minY, lmin.y);
                maxZ = Mathf.Max(maxZ, lmax.z);
                // The range reaches one Cell past the collider bounds, so vertices just outside an
                // edge are read too and the shore is not cut short at the boundary.
                int li0 = Mathf.Max(0, Mathf.CeilToInt((lmin.x - Cell - job.X0) / Cell));
                int li1 = Mathf.Min(job.Nx - 1, Mathf.FloorToInt((lmax.x + Cell - job.X0) / Cell));
                int lj0 = Mathf.Max(0, Mathf.CeilToInt((lmin.z - Cell - job.Z0) / Cell));
                int lj1 = Mathf.Min(job.Nz - 1, Mathf.FloorToInt((lmax.z + Cell - job.Z0) / Cell));
                // Dedup'd across overlapping colliders: every vertex is read once.
                for (int i = li0; i <= li1; i++)
                for (int j = lj0; j <= lj1; j++)
                {
                    int n = i * job.Nz + j;
                    if (ruled[n]) continue;
                    ruled[n] = true;
                    job.Read.Add(n);
                }
            }

            Plugin.Log.LogInfo($"{Tag} Builder: black sea of '{root.name}' at y {job.Y:F1} (vanilla frame) - {job.Shore.Count} piece(s) " +
                $"of the previous block under its footprint ({job.Lips.Count} lip piece(s))" +
                (job.Shore.Count > 0 ? $", down to y {minY:F0}, back to z {maxZ:F0}" : "") +
                $", {job.Read.Count} vertices to read" + (job.Far != FarZ ? $", far edge z {job.Far:F0} (grown)." : "."));
            return job;
        }

        /// <summary>The placer's record of the instance this root is, for the grown edge of its shore.</summary>
        private static ChainInstance PlaceOf(GameObject root)
        {
            foreach (ChainInstance p in FinalAscentChain.Instances)
                if (p.Root == root) return p;
            return null;
        }

        /// <summary>Spreads the raycasts across frames; true once the set is down.</summary>
        internal static bool Step(Job job)
        {
            // A root or visual destroyed in mid-read ends the job without building anything.
            if (job.Root == null || job.Look == null) return true;

            // At most Budget rays are cast per call; Next keeps the place between frames, so each
            // call continues where the last one stopped.
            int end = Mathf.Min(job.Read.Count, job.Next + Budget);
            while (job.Next < end)
            {
                int n = job.Read[job.Next];
                Vector3 from = World(job, new Vector3(
                    job.X0 + (n / job.Nz) * Cell, job.Y + LipAbove, job.Z0 + (n % job.Nz) * Cell));
                // Downs is a single shared static buffer, so Step must only run on the main thread
                // and never from two jobs at once.
                RaycastHit[] array = Downs;
                int found = Physics.RaycastNonAlloc(from, Vector3.down, Downs, Depth + 120f, job.Mask, QueryTriggerInteraction.Ignore);
                // A full buffer may mean some hits were cut off, so the ray is cast again without
                // a limit to get every hit.
                if (found >= Downs.Length)
                {
                    array = Physics.RaycastAll(from, Vector3.down, Depth + 120f, job.Mask, QueryTriggerInteraction.Ignore);
                    found = array.Length;
                }
                float top = float.NaN;
                for (int i = 0; i < found; i++)
                {
                    float y = array[i].point.y - job.Shift.y;
                    Collider col = array[i].collider;
                    // Only the shore pieces count; above the plane only a lip does.
                    if (!job.Shore.Contains(col)) continue;
                    // A wall reaching more than Crown above the plane is ignored, so the ray can
                    // still find lower ground beneath it; a lip keeps its top and so keeps the
                    // plane squared to it.
                    if (y > job.Y + Crown && !job.Lips.Contains(col)) continue;
                    if (float.IsNaN(top) || y > top) top = y;
                }
                job.Top[n] = top;
                job.Next++;
            }
            if (job.Next < job.Read.Count) return false;

            Build(job);
            return true;
        }

        /// <summary>The kind of body this is: 0 not a shore, 1 a wall, 2 a lip that also needs the plane squared to it.</summary>
        private static int KindOf(Collider one, Transform root)
        {
            if (one == null || !one.enabled || one.transform.IsChildOf(root)) return 0;
            Rigidbody body = one.attachedRigidbody;
            // Kinematic is the game's own platforms; anything else that wakes is already a player or an item.
            if (body != null && !body.isKinematic) return 0;

            // Anything under the mod's wall holder is skipped; anything under a lip holder is a lip.
            bool lip = false;
            for (Transform t = one.transform; t != null; t = t.parent)
            {
                // Stops at the first wall-holder ancestor, even if a lip holder lies further down
                // the chain.
                if (t.name == "FA_Walls") return 0;
                foreach (string holder in ShoreHolders)
                    lip |= t.name.StartsWith(holder, StringComparison.Ordinal);
            }

            // Compared by type name, not by type.
            if (one.GetType().Name == "TerrainCollider") return 1;

            // Otherwise only what is visible counts: a renderer on the collider, below it or on its parent.
            Transform which = one.transform.parent;
            if (one.GetComponentInChildren<Renderer>() != null ||
                (which != null && which.GetComponent<Renderer>() != null))
                return lip ? 2 : 1;
            return 0;
        }

        /// <summary>
        /// The planar projection of the mesh's own UVs: a least-squares fit of u and v against the local x and z of
        /// its vertices, kept with the visual's old world to local matrix so the new sheet is projected the same way.
        /// </summary>
        private static void UvOf(MeshFilter filter, Transform visual, Job job)
        {
            // This matrix is taken before Build moves the visual, so the new vertices are
            // projected through the old placement.
            job.OldLocal = visual.worldToLocalMatrix;
            // This fallback is used when the mesh cannot be read, has no matching UVs, or cannot
            // be fitted.
            job.U = new Vector3(0.1f, 0f, 0.5f);
            job.V = new Vector3(0f, 0.1f, 0.5f);

            Mesh mesh = filter.sharedMesh;
            if (mesh == null || !mesh.isReadable) return;
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            if (uv == null || uv.Length != v.Length || v.Length < 3) return;

            double sxx = 0, sxz = 0, sx = 0, szz = 0, sz = 0, n = v.Length;
            double su = 0, sw = 0, sau = 0, sbu = 0, saw = 0, sbw = 0;
            for (int i = 0; i < v.Length; i++)
            {
                double a = v[i].x, b = v[i].z;
                double u = uv[i].x, w = uv[i].y;
                sxx += a * a; sxz += a * b; szz += b * b; sx += a;
                sz += b; su += u; sw += w; sau += a * u;
                sbu += b * u; saw += a * w; sbw += b * w;
            }
            // This is the determinant of the 3x3 normal equations of the fit u = k*x + g*z + j.
            // When it is near zero, because every x or z is the same or the points are in a line,
            // the fallback projection set above is kept.
            double det = sxx * (szz * n - sz * sz) - sxz * (sxz * n - sz * sx) + sx * (sxz * sz - szz * sx);
            if (Math.Abs(det) < 1e-9) return;

            job.U = Solve(sxx, sxz, sx, szz, sz, n, sau, sbu, su, det);
            job.V = Solve(sxx, sxz, sx, szz, sz, n, saw, sbw, sw, det);
        }

        private static Vector3 Solve(double sxx, double sxz, double sx, double szz, double sz, double n, double rx, double rz, double r, double det)
        {
            // Cramer's rule: the three results are the x slope, the z slope and the offset,
            // returned as the x, y and z of the vector.
            double uk = (rx * (szz * n - sz * sz) - sxz * (rz * n - sz * r) + sx * (rz * sz - szz * r)) / det;
            double ug = (sxx * (rz * n - sz * r) - rx * (sxz * n - sz * sx) + sx * (sxz * r - rz * sx)) / det;
            double uj = (sxx * (szz * r - sz * rz) - sxz * (sxz * r - rz * sx) + rx * (sxz * sz - szz * sx)) / det;
            return new Vector3((float)uk, (float)ug, (float)uj);
        }

        /// <summary>
        /// Contours the water field over the grid: every cell contributes the polygon of its inside corners and the
        /// surface crossings on its edges, fanned into triangles, and the result replaces the visual's mesh.
        /// </summary>
        private static void Build(Job job)
        {
            float[] f = Field(job.Nx, job.Nz, job.X0, job.Z0, job.Salt, job.Top, job.Y, out int dry, out int wet, out int pools, job.Far);

            Transform visual = job.Look.transform;
            Transform holder = visual.parent;
            // The visual is set to the plane with no rotation and unit scale first; the vertices
            // are then stored relative to this new placement.
            visual.SetPositionAndRotation(World(job, new Vector3(0f, job.Y, 0f)), job.Turned ? FinalAscentChain.HalfTurn : Quaternion.identity);
            visual.localScale = Vector3.one;

            var spots = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var made = new Dictionary<long, int>();
            var ring = new int[8];
            var cornI = new[] { 0, 0, 1, 1 };
            var cornJ = new[] { 0, 1, 1, 0 };
            for (int i = 0; i < job.Nx - 1; i++)
            for (int j = 0; j < job.Nz - 1; j++)
            {
                // Walked round the cell, so winding and edge order are already consistent: each inside corner
                // contributes itself and the surface crossing on the edge leading out of it.
                int count = 0;
                for (int s = 0; s < 4; s++)
                {
                    int ci = i + cornI[s], cj = j + cornJ[s];
                    int qi = i + cornI[(s + 1) & 3], qj = j + cornJ[(s + 1) & 3];
                    float a = f[ci * job.Nz + cj];
                    float b = f[qi * job.Nz + qj];
                    if (a > 0f) ring[count++] = Vertex(job, made, spots, uvs, ci, cj, ci, cj, 0f);
                    // The crossing sits where the linear field reaches zero: t = a/(a-b). Example:
                    // a = 2, b = -6 gives t = 0.25, a quarter of the way from the inside corner.
                    if (a > 0f != b > 0f) ring[count++] = Vertex(job, made, spots, uvs, ci, cj, qi, qj, a / (a - b));
                }
                for (int k = 1; k + 1 < count; k++)
                {
                    tris.Add(ring[0]);
                    tris.Add(ring[k]);
                    tris.Add(ring[k + 1]);
                }
            }
            // When no cell has an inside corner, the existing mesh is left untouched and the
            // holder stays as it was.
            if (tris.Count == 0)
            {
                Plugin.Log.LogWarning($"{Tag} Builder: black sea of '{job.Root.name}' has no open water " +
                    $"({dry} vertices dry) - stays off.");
                return;
            }

            float x0 = float.PositiveInfinity, x1 = float.NegativeInfinity, z0 = float.PositiveInfinity, z1 = float.NegativeInfinity;
            var local = new Vector3[spots.Count];
            var norm = new Vector3[spots.Count];
            Vector3 up = visual.InverseTransformDirection(Vector3.up);
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 at = spots[i];
                x0 = Mathf.Min(x0, at.x); x1 = Mathf.Max(x1, at.x);
                z0 = Mathf.Min(z0, at.z); z1 = Mathf.Max(z1, at.z);
                local[i] = visual.InverseTransformPoint(World(job, at));
                norm[i] = up;
            }

            var mesh = new Mesh { name = "FA_VoidSea" };
            // 16-bit indices can address at most 65535 vertices, so above this limit the index
            // format is switched to 32-bit.
            if (local.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = local;
            mesh.normals = norm;
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            job.Look.GetComponent<MeshFilter>().sharedMesh = mesh;
            // The holder is only switched on once a mesh exists.
            if (holder != null) holder.gameObject.SetActive(true);

            Plugin.Log.LogInfo($"{Tag} Builder: black sea of '{job.Root.name}' on - x {x0:F0}..{x1:F0}, z {z0:F0}..{z1:F0} " +
                $"(vanilla frame), {tris.Count / 3} triangles; of {job.Read.Count} read vertices {dry} dry, {wet} under open water, " +
                $"{pools} in hollows left dry.");
        }

        /// <summary>
        /// The water field: positive is water. It is bounded by the two side banks, the far edge and the near edge,
        /// each with its own wobble; read ground at or above the sea is dry, ground below it that open water reaches
        /// by flood is wet, and ground below it that the flood does not reach is a hollow left dry.
        /// </summary>
        internal static float[] Field(int nx, int nz, float x0, float z0, uint salt, float[] top, float sea, out int dry, out int wet, out int pools, float far = FarZ)
        {
            float[] f = new float[nx * nz];
            for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                float x = x0 + i * Cell;
                float z = z0 + j * Cell;
                // The banks: the two sides, the far edge and the near edge.
                float toInner = HalfWidth + Wobble * (2f * Noise(x, z, salt) - 1f) - Mathf.Abs(x);
                // Salts 0, 11 and 23 give each bank its own noise field, so the three edges wobble
                // independently.
                float toFar = far + Wobble * (2f * Noise(x, z, salt + 11u) - 1f) - z;
                float toNear = z - (NearZ + NearWobble * (2f * Noise(x, z, salt + 23u) - 1f));
                // The field value is the distance to the nearest bank: positive inside the banks,
                // negative outside them.
                f[i * nz + j] = Mathf.Min(toInner, Mathf.Min(toFar, toNear));
            }

            // Flood the water out from the open vertices. Vertices that were not read stay wet and seed the flood.
            bool[] outer = new bool[nx * nz];
            var open = new Queue<int>();
            for (int k = 0; k < f.Length; k++)
            {
                // Seeds are only vertices inside the banks that were not read, meaning no shore
                // piece lies under them. Water reaches a read vertex only through a chain of low
                // read vertices starting from such a seed.
                if (f[k] <= 0f || !float.IsNaN(top[k])) continue;
                outer[k] = true;
                open.Enqueue(k);
            }
            while (open.Count > 0)
            {
                int k = open.Dequeue();
                int i = k / nz, j = k % nz;
                for (int s = 0; s < 4; s++)
                {
                    int di = s == 0 ? 1 : s == 1 ? -1 : 0;
                    int dj = s == 2 ? 1 : s == 3 ? -1 : 0;
                    int ni = i + di, nj = j + dj;
                    if (ni < 0 || nj < 0 || ni >= nx || nj >= nz) continue;
                    int n = ni * nz + nj;
                    // Written as !(top < sea - LandMin) so that unread NaN vertices also stop the
                    // spread here; they only enter the flood as seeds, and ground at or above the
                    // sea never does.
                    if (outer[n] || f[n] <= 0f || !(top[n] < sea - LandMin)) continue;
                    outer[n] = true;
                    open.Enqueue(n);
                }
            }

            dry = wet = pools = 0;
            for (int k = 0; k < f.Length; k++)
            {
                float y = top[k];
                if (float.IsNaN(y)) continue;
                if (y >= sea - LandMin)
                {
                    // Dry ground is pushed to at least LandMin below zero, and further the higher
                    // it stands, so the contour stays just off the ground it meets.
                    f[k] = Mathf.Min(f[k], Mathf.Min(sea - y, 0f) - LandMin);
                    dry++;
                    continue;
                }
                if (outer[k])
                {
                    // Wet ground is capped at 3 above its depth below the plane, so a crossing
                    // between it and dry ground lands close to where the ground meets the sea.
                    f[k] = Mathf.Min(f[k], sea + 3f - y);
                    wet++;
                }
                else
                {
                    // Only hollows that would otherwise have been water are counted, so the log
                    // shows how much water the flood kept out.
                    if (f[k] > 0f) pools++;
                    f[k] = Mathf.Min(f[k], -3f);
                }
            }
            return f;
        }

        /// <summary>
        /// The vertex at a grid corner or on a grid edge, made once and shared: a corner is keyed by its index, an
        /// edge crossing by the pair of corners it lies between.
        /// </summary>
        private static int Vertex(Job job, Dictionary<long, int> made, List<Vector3> spots, List<Vector2> uvs,
            int pi, int pj, int qi, int qj, float t)
        {
            int a = pi * job.Nz + pj;
            int b = qi * job.Nz + qj;
            // A corner is keyed by its own index; an edge crossing by (min+1)*4194304 + max, so it
            // never collides with a corner key and both cells sharing the edge get the same
            // vertex. Example: corners 10 and 11 give key 11*4194304 + 11. This stays unique only
            // while the grid has fewer than 4194304 vertices.
            long key = t <= 0f ? a : (Math.Min(a, b) + 1L) * 4194304L + Math.Max(a, b);
            if (made.TryGetValue(key, out int link)) return link;

            float x = job.X0 + Mathf.Lerp(pi, qi, t) * Cell;
            float z = job.Z0 + Mathf.Lerp(pj, qj, t) * Cell;
            Vector3 spot = new Vector3(x, job.Y, z);
            Vector3 act = job.OldLocal.MultiplyPoint3x4(World(job, spot));
            link = spots.Count;
            spots.Add(spot);
            uvs.Add(new Vector2(
                job.U.x * act.x + job.U.y * act.z + job.U.z,
                job.V.x * act.x + job.V.y * act.z + job.V.z));
            made[key] = link;
            return link;
        }

        /// <summary>Two octaves, so the long curve is what the shore follows and the short one is what breaks it.</summary>
        private static float Noise(float x, float z, uint salt)
        {
            // The weights add up to 1, so the noise stays in [0, 1] and 2n-1 stays in [-1, 1].
            return 0.65f * Smooth(x / 64f, z / 64f, salt) + 0.35f * Smooth(x / 19f, z / 19f, salt + 101u);
        }

        private static float Smooth(float x, float z, uint salt)
        {
            int ki = Mathf.FloorToInt(x), gi = Mathf.FloorToInt(z);
            float tx = x - ki, tz = z - gi;
            // The smoothstep curve 3t²-2t³ makes the slope zero at lattice points, so there are no
            // creases.
            tx = tx * tx * (3f - 2f * tx);
            tz = tz * tz * (3f - 2f * tz);
            float lo = Mathf.Lerp(Hash(ki, gi, salt), Hash(ki + 1, gi, salt), tx);
            float hi = Mathf.Lerp(Hash(ki, gi + 1, salt), Hash(ki + 1, gi + 1, salt), tx);
            return Mathf.Lerp(lo, hi, tz);
        }

        private static float Hash(int x, int z, uint salt)
        {
            int h = x * unchecked((int)0x8DA6B343) ^ z * unchecked((int)0xD8163841) ^ (int)salt * unchecked((int)0xCB1AB31F);
            h = (h ^ (int)((uint)h >> 13)) * 0x5BD1E995;
            h = h ^ (int)((uint)h >> 15);
            // Keeps the low 24 bits, giving a value in [0, 1).
            return (h & 0x00FFFFFF) / 16777216f;
        }

        internal sealed class Job
        {
            internal Transform Root;
            internal MeshRenderer Look;
            internal Vector3 Shift;
            /// <summary>A descending copy, turned half about y: grid x and z run mirrored in the world.</summary>
            internal bool Turned;
            internal float Y;
            internal uint Salt;
            internal float X0, Z0;
            internal int Nx, Nz;
            internal float Far;
            internal float[] Top;
            internal readonly List<int> Read = new List<int>();
            internal readonly HashSet<Collider> Shore = new HashSet<Collider>();
            internal readonly HashSet<Collider> Lips = new HashSet<Collider>();
            internal int Next;
            internal Matrix4x4 OldLocal;
            internal Vector3 U, V;
            internal int Mask;
        }

    }

    /// <summary>
    /// While the Final Ascent is active and the void biome is not, hero text triggers that sit under a void biome
    /// do not update, so their title does not play early.
    /// </summary>
    [HarmonyPatch(typeof(Peak.ForceHeroTextTrigger), "Update")]
    internal static class FinalAscentVoidTitleGate
    {
        private static bool Prefix(Peak.ForceHeroTextTrigger __instance)
        {
            if (!FinalAscent.Active || Peak.VoidBiome.VoidBiomeActive) return true;
            // A trigger is held back only when it has a VoidBiome ancestor, including an inactive
            // one; returning false skips Update.
            return __instance.GetComponentInParent<Peak.VoidBiome>(true) == null;
        }
    }
}
