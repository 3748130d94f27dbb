using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// The start camp's members its callers use but no other file holds: the foot camps (a camp
    /// at the bottom of a descent) and the edge dressing of a plateau (bevels, lip rocks, scree,
    /// talus) built from its edge plan.
    /// </summary>
    internal static partial class FinalAscentStartCamp
    {
        // guess: the foot grid starts 32 m behind the camp, the join row 8 m past it.
        private const int FootBehind = 32;
        private const int FootJoinAhead = 8;
        // guess: a foot camp's own walls stand 64 m either side of its camp.
        private const int FootHalf = 64;

        // ---------------------------------------------------------------- foot registry

        /// <summary>The foot context of a chain slot, made on first ask and kept until ResetFeet.</summary>
        private static FootCtx FootAt(int index)
        {
            if (!Feet.TryGetValue(index, out FootCtx c)) Feet[index] = c = new FootCtx { Index = index };
            return c;
        }

        /// <summary>Forgets every foot camp (scene reset).</summary>
        private static void ResetFeet()
        {
            Feet.Clear();
        }

        /// <summary>Whether a part stands under a ridge one of the foot camps razed.</summary>
        private static bool FootRazed(Transform member)
        {
            if (member == null) return false;
            foreach (FootCtx c in Feet.Values)
                foreach (Transform ridge in c.Razed)
                    if (ridge != null && member.IsChildOf(ridge)) return true;
            return false;
        }

        /// <summary>Whether a part belongs to one of the built foot camps.</summary>
        internal static bool OnFoot(Transform member)
        {
            if (member == null) return false;
            foreach (FootCtx c in Feet.Values)
                if (c.Holder != null && member.IsChildOf(c.Holder)) return true;
            return false;
        }

        // ---------------------------------------------------------------- foot field

        /// <summary>The back row of a foot camp's grid: FootBehind behind the camp, on the 4 m grid.</summary>
        private static int FootZ0(Vector3 camp)
        {
            return Mathf.FloorToInt((camp.z - FootBehind) / 4f) * 4;
        }

        /// <summary>The z a foot camp's plateau ends at toward its drop: nothing is laid short of it; no limit off a foot.</summary>
        internal static float FootDiveZ(Field f)
        {
            if (f == null || !f.AtFoot) return float.NegativeInfinity;
            return f.CampZ - f.EdgeAhead;
        }

        /// <summary>Whether a point lies on a laid cell of the form, on the plateau side of the dive line.</summary>
        internal static bool LaidAt(Field f, Form m, float x, float z)
        {
            int ix = Mathf.FloorToInt((x - f.X0) / 4f), iz = Mathf.FloorToInt((z - f.Z0) / 4f);
            return ix >= 0 && iz >= 0 && ix < f.Nx && iz < f.Nz && m.Laid[ix, iz] && z >= FootDiveZ(f);
        }

        /// <summary>How many own-ground columns (of 25 across 96 m) a foot row needs: the same share as any start's join row.</summary>
        private static int FootNeed()
        {
            return Mathf.Max(3, Mathf.CeilToInt(25 * 0.3f));
        }

        /// <summary>A foot camp stands inside its own walls: FootHalf either side of its camp.</summary>
        private static void FootWalls(ChainInstance place, ref int wallL, ref int wallR)
        {
            if (_foot == null) return;
            int cx = Mathf.RoundToInt(_foot.Camp.x);
            wallL = Mathf.Max(wallL, cx - FootHalf);
            wallR = Mathf.Min(wallR, cx + FootHalf);
            if (wallR <= wallL)
            {
                wallL = cx - FootHalf;
                wallR = cx + FootHalf;
            }
        }

        /// <summary>
        /// The join row of a foot camp: from 8 m behind the camp on, the first row where enough
        /// columns find own ground in the band; int.MinValue when none does within SearchAhead.
        /// </summary>
        private static int FootSearch(Transform gr, int mask, int groundX, int entryZ, float probeY, float length, float zLow, float zHigh)
        {
            int need = FootNeed();
            for (int z = entryZ - 8; z <= entryZ + SearchAhead; z += 2)
            {
                int count = 0;
                for (int x = groundX - 48; x <= groundX + 48; x += 4)
                    count += !float.IsNaN(OwnAt(gr, mask, new Vector3(x, probeY, z), length, zLow, zHigh)) ? 1 : 0;
                if (count >= need) return z;
            }
            return int.MinValue;
        }

        /// <summary>The median own-ground height over the six rows from the join row on; NaN when none is found.</summary>
        private static float FootMedian(Transform gr, int mask, int groundX, int zf, float probeY, float length, float zLow, float zHigh)
        {
            List<float> level = new List<float>();
            for (int z = zf; z < zf + 24; z += 4)
                for (int x = groundX - 48; x <= groundX + 48; x += 4)
                {
                    float floor = OwnAt(gr, mask, new Vector3(x, probeY, z), length, zLow, zHigh);
                    if (!float.IsNaN(floor)) level.Add(floor);
                }
            if (level.Count == 0) return float.NaN;
            level.Sort();
            return level[level.Count / 2];
        }

        /// <summary>
        /// A measuring line for a flat foot: the grid at the planned floor everywhere, no lift,
        /// no edges, no ridge and no water, in the same encoding a measured foot has.
        /// </summary>
        private static string FlatFoot(ChainInstance place, Vector3 camp, char letter)
        {
            int yBase = Mathf.RoundToInt(camp.y);
            int r0 = Mathf.RoundToInt((camp.y - yBase) * 16f);
            float floor = yBase + r0 / 16f;
            Walls(out int wallL, out int wallR);
            FootWalls(place, ref wallL, ref wallR);
            int x0 = wallL - WallMargin, nx = Mathf.CeilToInt((wallR + WallMargin - x0) / 4f);
            int z0 = FootZ0(camp);
            int zf = Mathf.RoundToInt(camp.z) + FootJoinAhead;
            int nz = (zf - z0 + Ahead) / 4;
            float[,] own = FinalAscentSummitScree.Empty(nx, nz);
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz; iz++)
                    own[ix, iz] = floor;
            float[,] edgeZ = FinalAscentSummitScree.Empty(nx + 1, 1), edgeY = FinalAscentSummitScree.Empty(nx + 1, 1);
            char style = FinalAscentStartStyles.Of(place).Sides == StartSides.Rock ? '1' : '0';
            var tail = new SortedDictionary<string, string>(StringComparer.Ordinal);
            return Encode(letter, yBase, x0, z0, nx, nz, Mathf.RoundToInt(camp.x), zf, r0, wallL, wallR, style, own, 0, edgeZ, edgeY, null, "-", tail);
        }

        // ---------------------------------------------------------------- foot ground terms

        /// <summary>How much of the rolling relief a foot camp keeps at z: none within 18 m of the camp, all from 48 m on (guess).</summary>
        private static float FootCalm(Field f, float z)
        {
            return FinalAscentExitLip.Smooth((Mathf.Abs(z - f.CampZ) - 18f) / 30f);
        }

        /// <summary>The side berms' weight at z: full along the camp, gone 60 m away (guess).</summary>
        private static float FootBerm(Field f, float z)
        {
            return FinalAscentExitLip.Smooth(1f - Mathf.Abs(z - f.CampZ) / 60f);
        }

        /// <summary>The drop past a foot plateau's dive line: EdgeDrop over 4 m, with a little seeded wobble; nothing on the plateau.</summary>
        private static float DropAt(Field f, float x, float z, uint seed)
        {
            float dive = FootDiveZ(f);
            if (float.IsNegativeInfinity(dive) || z >= dive) return 0f;
            float k = FinalAscentExitLip.Smooth((dive - z) / 4f);
            return -k * (f.EdgeDrop + 0.4f * FinalAscentExitLip.Signed(x / 7f, z / 7f, seed ^ 0xD70Bu));
        }

        // ---------------------------------------------------------------- keep-out and looks

        /// <summary>Whether a disc at (px, pz) of radius r clears the first count keep-out spots.</summary>
        private static bool ClearOfPlans(List<Spot> keep, int count, float px, float pz, float r)
        {
            for (int i = 0; i < count && i < keep.Count; i++)
            {
                Spot s = keep[i];
                float dx = px - s.X, dz = pz - s.Z, reach = s.R + r;
                if (dx * dx + dz * dz < reach * reach) return false;
            }
            return true;
        }

        /// <summary>The rocks for the lip: the style's rocks no taller than twice their radius, or all of them when none is.</summary>
        private static List<FinalAscentSummitScree.Look> LipLooks(ChainInstance place, FinalAscentStartStyle style)
        {
            List<FinalAscentSummitScree.Look> rocks = FinalAscentStartPool.Rocks(place, style);
            List<FinalAscentSummitScree.Look> low = new List<FinalAscentSummitScree.Look>();
            foreach (var look in rocks) if (look.Tall <= 2f * look.Radius) low.Add(look);
            return low.Count > 0 ? low : rocks;
        }

        // ---------------------------------------------------------------- scree measuring

        /// <summary>The top of the hazard (Gloom fog, lava heat) over the camp band; scree landings at or under it are left out.</summary>
        private static float ScreeFogTop(Transform root, Field f)
        {
            return HazardTop(root, f.Zf, f.WallL, f.WallR);
        }

        /// <summary>
        /// Where scree from the deck edge at (x, z) lands: own ground 2 to 6 m past the edge and
        /// up to 80 m under the deck surface, the highest of three probes; NaN over a pit or a
        /// cliff with nothing in reach.
        /// </summary>
        private static float ScreeLanding(Transform root, int mask, float x, float edgeZ, float surface)
        {
            float best = float.NaN;
            foreach (float ahead in new[] { 2f, 4f, 6f })
            {
                float y = OwnAt(root, mask, new Vector3(x, surface + 1f, edgeZ + ahead), 81f, surface - 80f, surface - 0.5f);
                if (!float.IsNaN(y) && (float.IsNaN(best) || y > best)) best = y;
            }
            return best;
        }

        // ---------------------------------------------------------------- edge dressing

        // The lip point of an edge-plan corner: the deck's front at its floor height.
        private static Vector3 LipPoint(Field f, EdgePlan plan, int c)
        {
            float z = plan.End != null && c < plan.End.Length && !float.IsNaN(plan.End[c]) ? plan.End[c] : f.Zf;
            return new Vector3(f.CornerX(c), f.Floor + f.Lift, z);
        }

        private static bool On(bool[] flags, int c) => flags != null && c >= 0 && c < flags.Length && flags[c];

        /// <summary>
        /// Bevels the deck's lip: along every lip corner a 1.2 m strip leans from the deck edge
        /// 0.8 m down and out, so the edge reads as worn rather than cut. Returns the number of
        /// lip columns bevelled.
        /// </summary>
        private static int LayBevels(Field f, Form m, EdgePlan plan, Transform ground, Material look)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            int columns = 0;
            for (int c = 0; c + 1 <= f.Nx; c++)
            {
                if (!On(plan.Lip, c) || !On(plan.Lip, c + 1)) continue;
                Vector3 a = LipPoint(f, plan, c), b = LipPoint(f, plan, c + 1);
                Vector3 out0 = a + new Vector3(0f, -0.8f, 1.2f), out1 = b + new Vector3(0f, -0.8f, 1.2f);
                int at = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(out0); verts.Add(out1);
                Vector3 n = Vector3.Cross(b - a, out0 - a).normalized;
                if (n.y < 0f) n = -n;
                for (int k = 0; k < 4; k++) norms.Add(n);
                uvs.Add(new Vector2(a.x, a.z) * 0.1f); uvs.Add(new Vector2(b.x, b.z) * 0.1f);
                uvs.Add(new Vector2(out0.x, out0.z) * 0.1f); uvs.Add(new Vector2(out1.x, out1.z) * 0.1f);
                tris.Add(at); tris.Add(at + 2); tris.Add(at + 1);
                tris.Add(at + 1); tris.Add(at + 2); tris.Add(at + 3);
                columns++;
            }
            if (tris.Count == 0 || ground == null || look == null) return columns;
            Mesh mesh = new Mesh { name = "FA_StartCamp Bevels" };
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0); mesh.RecalculateBounds(); mesh.UploadMeshData(false);
            GameObject go = new GameObject(mesh.name) { layer = TerrainLayer };
            go.transform.SetParent(ground, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = look;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return columns;
        }

        // One rock of the lip looks at (x, y, z), sized r; false when refused.
        private static bool EdgeRock(Field f, List<FinalAscentSummitScree.Look> looks, Vector3 at, float r, uint salt, string name)
        {
            PlateauPlot plot = f.Plot;
            if (plot == null || looks.Count == 0) return false;
            FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(looks, r, salt, 0);
            if (look == null) return false;
            FinalAscentStartPool.Face face = FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(salt, 9));
            float scale = r / face.Radius;
            // A third of the rock's height is buried (guess).
            float y = at.y - 0.35f * face.Tall * scale - face.Low * scale;
            return PutRock(f, plot, look, face, name, new Vector3(at.x, y, at.z), salt, scale, r, f.Style.RockTiltMax) != null;
        }

        /// <summary>Rocks on the lip: one on every third lip corner (seeded), 1 to 2.5 m, sunk into the edge. Returns how many stand.</summary>
        private static int PlaceLipRocks(Field f, Form m, EdgePlan plan, Transform ground)
        {
            if (f.Plot == null) return 0;
            var looks = LipLooks(f.Plot.Place, f.Style);
            int placed = 0;
            for (int c = 0; c <= f.Nx; c++)
            {
                if (!On(plan.Lip, c)) continue;
                uint salt = FinalAscentSummitScree.Mix(f.Plot.Seed, 0x11Bu, (uint)c);
                if (FinalAscentSummitScree.Roll(salt, 1) > 0.33f) continue;
                float r = Mathf.Lerp(1f, 2.5f, FinalAscentSummitScree.Roll(salt, 2));
                if (EdgeRock(f, looks, LipPoint(f, plan, c), r, salt, "FA_StartLipRock")) placed++;
            }
            return placed;
        }

        /// <summary>One line on the edge: its open, lip, bridged, scree and cliff columns, the bevels and the lip rocks.</summary>
        private static string EdgeLine(Field f, EdgePlan plan, int lip, int rocks)
        {
            int open = 0, lips = 0, bridges = 0, scree = 0, dives = 0;
            for (int c = 0; c <= f.Nx; c++)
            {
                open += On(plan.Open, c) ? 1 : 0;
                lips += On(plan.Lip, c) ? 1 : 0;
                bridges += On(plan.Bridge, c) ? 1 : 0;
                scree += On(plan.Scree, c) ? 1 : 0;
                dives += On(plan.Dive, c) ? 1 : 0;
            }
            return string.Format("Start edge: {0} of {1} corners open, {2} lip ({3} bevelled, {4} lip rocks), {5} bridged, {6} scree, "
                + "{7} dive, {8} cliff(s), {9} lone front(s), {10} filled.",
                open, f.Nx + 1, lips, lip, rocks, bridges, scree, dives, plan.Cliffs, plan.LoneFronts, plan.Filled);
        }

        /// <summary>
        /// The scree below the open edge: every stretch of two or more scree corners becomes a
        /// run from the lip down to the planned foot, four rows deep, its faces kept clear of
        /// other placements, its sheet laid and its rocks placed. Null when there is no scree.
        /// </summary>
        private static string LayScree(Field f, Form m, EdgePlan plan, Transform ground, Material look)
        {
            const int rows = 4;
            var runs = new List<ScreeRun>();
            float area = 0f;
            for (int c = 0; c <= f.Nx; c++)
            {
                if (!On(plan.Scree, c) || (c > 0 && On(plan.Scree, c - 1))) continue;
                int d = c;
                while (d + 1 <= f.Nx && On(plan.Scree, d + 1)) d++;
                if (d == c) continue;
                var run = new ScreeRun { Rows = rows, P = new Vector3[d - c + 1, rows + 1] };
                for (int a = 0; a <= d - c; a++)
                {
                    int col = c + a;
                    Vector3 top = LipPoint(f, plan, col);
                    float foot = plan.Foot != null && col < plan.Foot.Length && !float.IsNaN(plan.Foot[col]) ? plan.Foot[col] : top.y - 6f;
                    // Tan is the slope's rise over run; without one the scree lies at 1.2 (guess).
                    float tan = plan.Tan != null && col < plan.Tan.Length && plan.Tan[col] > 0.1f ? plan.Tan[col] : 1.2f;
                    Vector3 toe = new Vector3(top.x, Mathf.Min(foot, top.y), top.z + Mathf.Max(0f, top.y - foot) / tan);
                    for (int j = 0; j <= rows; j++) run.P[a, j] = Vector3.Lerp(top, toe, j / (float)rows);
                    if (a > 0) area += 4f * Vector3.Distance(run.P[a, 0], run.P[a, rows]);
                }
                runs.Add(run);
            }
            if (runs.Count == 0) return null;
            ReserveScree(f, runs);
            int sheet = LayScreeHang(runs, ground, look, f.Plot != null ? f.Plot.Print : null);
            int rocks = PlaceScreeRocks(f, runs, ground, area);
            return string.Format("Start scree: {0} run(s), {1:F0} m2, sheet of {2} vertices, {3} rock(s).", runs.Count, area, sheet, rocks);
        }

        /// <summary>Talus at the foot of the scree and the dive columns: a rock on every second such corner, 1.5 to 4 m. Null when none stands.</summary>
        private static string PlaceTalusRocks(Field f, Form m, EdgePlan plan, Transform ground)
        {
            if (f.Plot == null || plan.Foot == null) return null;
            var looks = LipLooks(f.Plot.Place, f.Style);
            int placed = 0, tried = 0;
            for (int c = 0; c <= f.Nx && c < plan.Foot.Length; c += 2)
            {
                if (!(On(plan.Scree, c) || On(plan.Dive, c)) || float.IsNaN(plan.Foot[c])) continue;
                tried++;
                uint salt = FinalAscentSummitScree.Mix(f.Plot.Seed, 0x7A1u, (uint)c);
                Vector3 top = LipPoint(f, plan, c);
                float tan = plan.Tan != null && c < plan.Tan.Length && plan.Tan[c] > 0.1f ? plan.Tan[c] : 1.2f;
                float r = Mathf.Lerp(1.5f, 4f, FinalAscentSummitScree.Roll(salt, 2));
                Vector3 at = new Vector3(top.x + (FinalAscentSummitScree.Roll(salt, 3) - 0.5f) * 3f, plan.Foot[c],
                    top.z + Mathf.Max(0f, top.y - plan.Foot[c]) / tan + r);
                if (EdgeRock(f, looks, at, r, salt, "FA_StartTalus")) placed++;
            }
            return tried == 0 ? null : string.Format("Start talus: {0} of {1} toe spots hold a rock.", placed, tried);
        }

        // ---------------------------------------------------------------- scatter passes

        /// <summary>
        /// Rocks in the band along the deck's front (the last 10 m the rim and field passes leave
        /// out): about one per 60 m of front, 1.5 to 4 m, clear of the rest. Returns how many stand.
        /// </summary>
        private static int LipRocks(Field f, Form m, PlateauPlot plot, List<FinalAscentSummitScree.Look> looks, uint seed, FinalAscentStartSpots taken)
        {
            if (looks.Count == 0 || plot == null) return 0;
            int want = Mathf.Max(1, Mathf.RoundToInt(f.Nx * 4f / 60f * f.Relief.RockMul));
            int placed = 0;
            for (int tries = 0; tries < want * 12 && placed < want; tries++)
            {
                uint salt = FinalAscentSummitScree.Mix(seed, 0x11Eu, (uint)tries);
                int x = Mathf.Min(f.Nx - 1, (int)(FinalAscentSummitScree.Roll(salt, 0) * f.Nx));
                float front = Front(f, m, x);
                float px = f.X(x) + (FinalAscentSummitScree.Roll(salt, 1) - 0.5f) * 4f;
                float pz = front - 2f - 8f * FinalAscentSummitScree.Roll(salt, 2);
                float r = Mathf.Lerp(1.5f, 4f, FinalAscentSummitScree.Roll(salt, 3));
                if (!OnPlateau(f, m, px, pz, 0f) || !Free(f, px, pz, r, ClearWreck, 18f) || taken.Crowded(px, pz, r, true)) continue;
                FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(looks, r, salt, 0);
                if (look == null) continue;
                FinalAscentStartPool.Face face = FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(salt, 9));
                float scale = r / face.Radius;
                float y = Lowest(f, m, px, pz, r * 0.6f, seed) - 0.35f * face.Tall * scale - face.Low * scale;
                if (PutRock(f, plot, look, face, "FA_StartLipRock", new Vector3(px, y, pz), salt, scale, r, f.Style.RockTiltMax) == null) continue;
                taken.Add(new Spot { X = px, Z = pz, R = r, Rock = true });
                placed++;
            }
            return placed;
        }

        /// <summary>
        /// The front fill over the measured ridge: rocks (their share set by fillRocks) and
        /// plants on the ridge cells ahead of the deck, clear of the rest. Returns the rocks
        /// placed; stones gets the plants. Layer copies are counted by the caller (first says
        /// whether this is the first fill).
        /// </summary>
        private static int ScatterRidge(Field f, Form m, PlateauPlot plot, List<FinalAscentSummitScree.Look> rocks, List<FinalAscentSummitScree.Look> plants,
            uint seed, FinalAscentStartSpots taken, ScatterTally tally, float fillRocks, bool first, out int stones)
        {
            stones = 0;
            if (plot == null || f.Ridge == null || f.RidgeNz <= 0) return 0;
            int nx = f.Ridge.GetLength(0), nz = Mathf.Min(f.RidgeNz, f.Ridge.GetLength(1));
            // guess: one piece per 12 ridge cells, fillRocks of them rocks.
            int want = Mathf.Max(1, nx * nz / 12);
            int placed = 0;
            for (int tries = 0; tries < want * 6 && placed + stones < want; tries++)
            {
                uint salt = FinalAscentSummitScree.Mix(seed, first ? 0x21D6u : 0x21D7u, (uint)tries);
                int ix = Mathf.Min(nx - 1, (int)(FinalAscentSummitScree.Roll(salt, 0) * nx));
                int iz = Mathf.Min(nz - 1, (int)(FinalAscentSummitScree.Roll(salt, 1) * nz));
                float ground = f.Ridge[ix, iz];
                if (float.IsNaN(ground)) continue;
                float px = f.X(Mathf.Min(ix, f.Nx - 1)) + (FinalAscentSummitScree.Roll(salt, 2) - 0.5f) * 4f;
                float pz = f.RidgeZ(iz) + (FinalAscentSummitScree.Roll(salt, 3) - 0.5f) * 4f;
                bool rock = FinalAscentSummitScree.Roll(salt, 4) < fillRocks;
                float r = rock ? Mathf.Lerp(1.5f, 5f, FinalAscentSummitScree.Roll(salt, 5)) : Mathf.Lerp(0.6f, 1.6f, FinalAscentSummitScree.Roll(salt, 5));
                if (taken.Crowded(px, pz, r, rock)) { tally.Blocked++; continue; }
                if (rock && rocks.Count > 0)
                {
                    FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(rocks, r, salt, 0);
                    if (look == null) continue;
                    FinalAscentStartPool.Face face = FinalAscentStartPool.Tumbled(look, FinalAscentSummitScree.Roll(salt, 9));
                    float scale = r / face.Radius;
                    if (PutRock(f, plot, look, face, "FA_StartRidgeRock", new Vector3(px, ground - 0.35f * face.Tall * scale - face.Low * scale, pz), salt, scale, r, f.Style.RockTiltMax) == null)
                    {
                        tally.Refused++;
                        continue;
                    }
                    taken.Add(new Spot { X = px, Z = pz, R = r, Rock = true });
                    placed++;
                }
                else if (!rock && plants.Count > 0)
                {
                    FinalAscentSummitScree.Look look = FinalAscentStartPool.PickBySize(plants, r, salt, 0);
                    if (look == null) continue;
                    float k = r / Mathf.Max(0.05f, look.Radius);
                    if (PutPlant(plot, look, "FA_StartRidgePlant", new Vector3(px, ground, pz), 360f * FinalAscentSummitScree.Roll(salt, 6), k, r, look.Tall * k) == null) continue;
                    taken.Add(new Spot { X = px, Z = pz, R = r });
                    stones++;
                }
            }
            return placed;
        }
    }
}
