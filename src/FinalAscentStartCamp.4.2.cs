using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Scatters decor looks over the ridge spots: steep cells, the path lane, off-grid squares and crowded
        /// spots are skipped, each piece must pass the sight test, and heavy and big looks are capped.
        /// Returns the number of pieces placed.
        /// </summary>
        private static int RidgeDecor(Field f, PlateauPlot plot, List<FinalAscentSummitScree.Look> looks, uint seed,
            List<int> spots, FinalAscentStartSpots taken, ScatterTally tally)
        {
            if (looks.Count == 0) return 0;
            // One piece per eight ridge spots, never above MostRidgeDecor; fewer than eight spots
            // gives zero and no tries.
            int target = Mathf.Min(MostRidgeDecor, spots.Count / 8);
            int placed = 0, heavy = 0, big = 0;
            // Tries are capped at ten per wanted piece, so a crowded ridge ends the loop instead
            // of spinning.
            for (int attempt = 0; attempt < target * 10 && placed < target; attempt++)
            {
                uint r = FinalAscentSummitScree.Mix(seed, 0x6A80u, (uint)attempt);
                // The min keeps a roll of exactly 1 from indexing past the end.
                int idx = spots[Mathf.Min(spots.Count - 1, (int)(FinalAscentSummitScree.Roll(r, 0) * spots.Count))];
                if (RidgeSteep(f, idx / f.RidgeNz, idx % f.RidgeNz) > 0.7f) continue;
                float px = f.X(idx / f.RidgeNz) + (FinalAscentSummitScree.Roll(r, 1) - 0.5f) * 4f;
                float pz = f.RidgeZ(idx % f.RidgeNz) + (FinalAscentSummitScree.Roll(r, 2) - 0.5f) * 4f;
                // Spots near rocks are kept less often: with no rock near, a roll up to 0.35
                // passes; a full RockNear of 1 passes every roll.
                if (FinalAscentSummitScree.Roll(r, 3) > 0.35f + 0.65f * taken.RockNear(px, pz, 10f)) continue;
                // Heavy looks are capped by WallMargin and big ones at 11; Pick gets the flags and
                // may return null when nothing fits.
                bool canLand = heavy < WallMargin;
                bool canBig = big < 11;
                FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(looks, r, canLand, canBig);
                if (look == null) continue;
                float scale = 0.85f + 0.35f * FinalAscentSummitScree.Roll(r, 4);
                float look_r = look.Radius * scale, look_tall = look.Tall * scale;
                bool CanStand(float x) => !InRidgeLane(f, x, pz, look_r) && RidgeFree(f, x, pz, look_r)
                                          && !taken.Crowded(x, pz, look_r, false);
                if (!CanStand(px)) continue;
                // The sight test may move px, which is why it is passed by ref and gets CanStand
                // to check each new x.
                if (!Sighted(f, ref px, pz, look_r, look_tall, seed, attempt, tally, false, CanStand)) continue;
                // Looks that lie flat sit 5 cm above the ground and others are sunk 15 cm so their
                // base is hidden.
                float bottom = RidgeGround(f, px, pz) + (f.Style != null && f.Style.LiesFlat(look.Name) ? 0.05f : -0.15f);
                if (PutPlant(plot, look, "FA_StartRidgeDecor_" + look.Name, new Vector3(px, bottom, pz),
                    FinalAscentSummitScree.Roll(r, 5) * 360f, scale, look_r, look_tall) == null)
                {
                    // A refused piece still uses its try but marks no spot as taken.
                    tally.Refused++;
                    continue;
                }
                taken.Add(new Spot { X = px, Z = pz, R = look_r, Rock = false });
                // Only tall pieces that stand inside the sight cone are counted.
                if (look_tall > 6f && InSightCone(f, px, pz, look_r)) tally.Inside++;
                if (look.Heavy) heavy++;
                if (look.Big) big++;
                placed++;
            }
            return placed;
        }
        // the path lane on the ridge: 6 m either side of PathX, widened by the piece's radius
        private static bool InRidgeLane(Field f, float px, float pz, float r) =>
            Mathf.Abs(px - PathX(f, pz)) < 6f + r;

        /// <summary>A test square standing wholly inside the walls and on the ridge grid's cells (no NaN cell).</summary>
        private static bool RidgeFree(Field f, float px, float pz, float r)
        {
            // The test square reaches 2 m past the piece's radius.
            float half = r + 2f;
            if (px - half < f.WallL || px + half > f.WallR) return false;
            float z0 = f.Zf - 24f;
            int x0 = Mathf.FloorToInt((px - half - f.X0) / 4f);
            int x1 = Mathf.FloorToInt((px + half - f.X0) / 4f);
            // Only the near z edge is clamped to the grid; a square reaching before it is tested
            // from row 0.
            int z0i = Mathf.Max(0, Mathf.FloorToInt((pz - half - z0) / 4f));
            int z1i = Mathf.FloorToInt((pz + half - z0) / 4f);
            if (x0 < 0 || x1 >= f.Nx || z1i >= f.RidgeNz) return false;
            for (int x = x0; x <= x1; x++)
                for (int z = z0i; z <= z1i; z++)
                    if (float.IsNaN(f.Ridge[x, z])) return false;
            return true;
        }

        /// <summary>Bilinear ridge within the grid (NaN cells fall back to the mean of the others, or the floor).</summary>
        private static float RidgeGround(Field f, float px, float pz)
        {
            // The half-cell offset treats each ridge value as the centre of its 4 m cell.
            float fx = (px - f.X0) / 4f - 0.5f;
            float fz = (pz - (f.Zf - 24f)) / 4f - 0.5f;
            // Clamping to two below the size keeps ix + 1 and iz + 1 on the grid; points off the
            // grid take the edge value.
            int ix = Mathf.Clamp(Mathf.FloorToInt(fx), 0, f.Nx - 2);
            int iz = Mathf.Clamp(Mathf.FloorToInt(fz), 0, f.RidgeNz - 2);
            float tx = Clamp01(fx - ix), tz = Clamp01(fz - iz);
            float a = f.Ridge[ix, iz], b = f.Ridge[ix + 1, iz], c = f.Ridge[ix, iz + 1], d = f.Ridge[ix + 1, iz + 1];
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d))
            {
                float sum = 0f; int n = 0;
                foreach (float v in new[] { a, b, c, d }) if (!float.IsNaN(v)) { sum += v; n++; }
                // With all four corners NaN the field's floor is used.
                return n > 0 ? sum / n : f.Floor;
            }
            float lo = a + (b - a) * tx, hi = c + (d - c) * tx;
            return lo + (hi - lo) * tz;
        }

        /// <summary>Lowest ridge under a test square's centre and four points ±r.</summary>
        private static float RidgeLowest(Field f, float px, float pz, float r)
            => Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                RidgeGround(f, px, pz), RidgeGround(f, px - r, pz)), RidgeGround(f, px + r, pz)),
                RidgeGround(f, px, pz - r)), RidgeGround(f, px, pz + r));

        /// <summary>Local ridge slope over one 4 m cell (NaN neighbours skipped).</summary>
        private static float RidgeSteep(Field f, int x, int z)
        {
            float here = f.Ridge[x, z], worst = 0f;
            for (int k = 0; k < 4; k++)
            {
                int xx = x + (k == 0 ? -1 : k == 1 ? 1 : 0), zz = z + (k == 2 ? -1 : k == 3 ? 1 : 0);
                if (xx < 0 || zz < 0 || xx >= f.Nx || zz >= f.RidgeNz || float.IsNaN(f.Ridge[xx, zz])) continue;
                worst = Mathf.Max(worst, Mathf.Abs(f.Ridge[xx, zz] - here));
            }
            // Dividing the largest neighbour difference by the 4 m cell gives rise over run; a 2.8
            // m step gives 0.7, the decor limit.
            return worst / 4f;
        }

        /// <summary>
        /// Put fog-sphere origin 0 here: its radius reaches the farthest footprint corner, and its height and
        /// forward thresholds are raised toward the start spot unless the fog is never used at that height.
        /// </summary>
        internal static void AimFog(FogSphereOrigin origin, Vector3 at, float size, bool off, float height, float forward,
            Vector3 growth = default(Vector3))
        {
            if (!Active || origin == null) return;
            bool never = FinalAscentNever.Fog(height);
            float reach = Vector3.Distance(Anchor, at);
            // The reach covers the start spot and every footprint corner, so the sphere holds all
            // of them.
            foreach (Vector3 p in Footprint) reach = Mathf.Max(reach, Vector3.Distance(p, at));
            origin.transform.position = at;
            // 40 m is added beyond the farthest corner.
            origin.size = Mathf.Max(size, reach + 40f);
            origin.disableFog = off;
            Vector3 foldOrigin = at - growth;
            // The thresholds are moved a FogShare part of the way from the start spot toward the
            // fold origin, and never below the given values.
            origin.moveOnHeight = never ? height : Mathf.Max(height, Anchor.y + FogShare * (foldOrigin.y - Anchor.y));
            origin.moveOnForward = never ? forward : Mathf.Max(forward, Anchor.z + FogShare * (foldOrigin.z - Anchor.z));
            string renewed = RenewFirstSphere(origin);
            Plugin.Log.LogInfo($"{Tag} Fog origin 0 ({origin.name}) for the start spot: {FinalAscentBuilder.Fmt(at)}, radius {origin.size:F0} "
                + $"(farthest corner {reach:F0}), threshold y={origin.moveOnHeight:F0} z={origin.moveOnForward:F0} (start spot y={Anchor.y:F0} "
                + $"z={Anchor.z:F0}){(off ? ", fog off as in vanilla's slot" : "")}{renewed}.");
        }

        /// <summary>
        /// Re-initialises the first sphere with the new aim when the fog handler is on sphere 0, not moving and
        /// already holds a sphere; otherwise the sphere picks the aim up in Start().
        /// </summary>
        internal static string RenewFirstSphere(FogSphereOrigin origin)
        {
            OrbFogHandler handler = Singleton<OrbFogHandler>.Instance;
            // An empty string means the sphere is not touched.
            if (handler == null || handler.currentID != 0 || handler.isMoving) return "";
            bool armed = FogSphereField != null && FogSphereField.GetValue(handler) != null;
            // InitNewSphere is called only while the handler already holds a sphere; otherwise the
            // sphere picks up the aim in Start().
            if (armed) handler.InitNewSphere(origin);
            if (!armed) return ", sphere takes it in Start()";
            return ", sphere reset";
        }

        /// <summary>
        /// A wall behind the start camp: a stage wall pair is built behind the anchor, its blocker destroyed and
        /// its mesh made the first segment's previous wall.
        /// </summary>
        internal static void BackWall(MapHandler map, GameObject template)
        {
            if (!Active || !BackWallOn || map == null || map.segments == null || map.segments.Length == 0 || map.segments[0] == null || template == null) return;
            // With NadirStart the wall is always 48 m behind; otherwise WallBehind is used.
            float behind = NadirStart ? 48f : WallBehind;
            FinalAscentBuilder.CreateStageWallPairAt(WallKey, template, Anchor, 0f, -behind, template);
            if (!FinalAscentBuilder.StageWallObjects(WallKey, out var selfStage, out var mesh) || mesh == null) return;
            // The pair is dropped from the builder's list before its blocker is destroyed, so the
            // list never holds a destroyed object.
            FinalAscentBuilder.ForgetStageWalls(WallKey);
            if (selfStage != null) UnityEngine.Object.Destroy(selfStage);
            // The mesh becomes the first segment's previous wall and is turned on.
            map.segments[0].wallPrevious = mesh;
            mesh.SetActive(true);
            Plugin.Log.LogInfo($"{Tag} Builder: fog wall {behind:F0} behind the wreck ({FinalAscentBuilder.Fmt(mesh.transform.position)}).");
        }

        /// <summary>The spot Restart returns the player to, or null when the mod is off / no spawn point is loaded yet.</summary>
        internal static Vector3? StartSpot()
        {
            if (!Active || SpawnPoint.allSpawnPoints.Count == 0) return null;
            // When Overran is set, the spot comes from AboveGhosts instead of the spawn point.
            if (Overran) return AboveGhosts();
            // Half a metre up keeps the player above the ground.
            return SpawnPoint.LocalSpawnPoint.transform.position + Vector3.up * 0.5f;
        }

        /// <summary>True when the point is the progress point of the first stage.</summary>
        internal static bool IsFirstPoint(MountainProgressHandler.ProgressPoint point)
        {
            FinalAscentStage first = FinalAscentSegments.FirstOf(0);
            return first != null && first.Point != null && first.Point == point;
        }

        /// <summary>
        /// Plans the opening camp once per seed: the two kit bag spots, the clone stack and its cap, and the
        /// supply spots, each reserved in the field's keep-out list.
        /// </summary>
        private static void PlanCamp0(Field f, uint seed)
        {
            Camp0Plan plan = new Camp0Plan();
            // A plan made earlier for this field is replaced, so planning again with the same
            // field does not leave an old plan behind.
            Camp0Plans.Remove(f);
            Camp0Plans.Add(f, plan);
            // KeepFrom and KeepTo mark the keep-out entries this plan added, so later tests can
            // tell them apart from the rest.
            plan.KeepFrom = f.KeepOut.Count;
            // The side comes from the seed, so the same seed always puts the first bag on the same
            // side.
            plan.Side = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, Camp0SaltBag, 0u), 0) < 0.5f ? -1f : 1f;

            // the kit bags first, one per side
            for (int j = 0; j < plan.BagT.Length; j++)
            {
                float side = j == 0 ? plan.Side : -plan.Side;
                for (int t = 0; t < Camp0Spots.Length; t++)
                {
                    Vector2 at = Camp0BagAt(f, side, t);
                    if (!Camp0Clear(f, plan, null, true, -1, at.x, at.y, 1.5f, 14f)) continue;
                    plan.BagT[j] = t;
                    f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = 1.5f, Rock = false, Hard = true });
                    break;
                }
            }

            // the clone stack, and its cap
            StartClimb climb = f.Style != null ? f.Style.Climb : null;
            if (climb != null && climb.Rocks != null && climb.Rocks.Length > 0)
            {
                for (int t = 0; t < 10 && plan.StackT < 0; t++)
                {
                    Vector2 at = Camp0StackAt(f, seed, t);
                    if (!Camp0StackOk(f, plan, null, true, at)) continue;
                    plan.StackT = t;
                    plan.Stack = at;
                    // The stack's index is kept so the cap test can skip the stack's own disc; the
                    // cap sits 6 to 9 m from the stack's centre, inside its 7 m radius.
                    plan.StackKeep = f.KeepOut.Count;
                    f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = 7f, Rock = true, Hard = true });
                }
                if (climb.Bounce)
                {
                    // A cap is tried only when a stack was placed.
                    for (int t = 0; plan.StackT >= 0 && t < 10 && !plan.Cap; t++)
                    {
                        Vector2 at = Camp0MushAt(f, seed, plan.Stack, t);
                        if (!Camp0Clear(f, plan, null, true, plan.StackKeep, at.x, at.y, Camp0MushDisc, 14f)) continue;
                        plan.Cap = true;
                        f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = Camp0MushDisc, Rock = false, Hard = true });
                    }
                }
            }

            // the supplies, in the style's order
            StartSupply[] supplies = f.Style != null ? f.Style.Supplies : null;
            for (int s = 0; supplies != null && s < supplies.Length; s++)
            {
                StartSupply def = supplies[s];
                if (def == null || def.Template == null && def.Item == null) continue;
                // Loose items need a 1 m margin and templates 2.5 m, and the same value is the
                // reserved radius.
                float edge = def.Item != null ? 1f : 2.5f;
                for (int j = 0; j < def.Count; j++)
                    for (int t = 0; t < 12; t++)
                    {
                        // Each copy gets up to 12 tries; a copy with no clear try is dropped with
                        // no record.
                        Vector2 at = Camp0SupplyAt(f, seed, plan.Side, def, s, j, t);
                        if (!Camp0Clear(f, plan, null, true, -1, at.x, at.y, edge, 14f)) continue;
                        plan.Supplies.Add(new Camp0Supply { Def = s, Index = j, T = t, X = at.x, Z = at.y, R = edge });
                        f.KeepOut.Add(new Spot { X = at.x, Z = at.y, R = edge, Rock = false, Hard = true });
                        break;
                    }
            }
            plan.KeepTo = f.KeepOut.Count;
        }

        private static Vector2 Camp0BagAt(Field f, float side, int t)
        {
            Vector2 o = Camp0Spots[Mathf.Min(t, Camp0Spots.Length - 1)];
            return new Vector2(f.Anchor.x + side * o.x, f.Anchor.z + o.y);
        }

        /// <summary>
        /// The clone stack's slot t: the side alternates with each slot, 30-46 m out to the side and 4-22 m ahead
        /// of the anchor.
        /// </summary>
        private static Vector2 Camp0StackAt(Field f, uint seed, int t)
        {
            uint r = FinalAscentSummitScree.Mix(seed, Camp0SaltStack, (uint)(1 + t));
            // The base side uses salt index 0 and the tries use 1 + t, so no try shares its roll
            // with the side choice.
            float side = FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(seed, Camp0SaltStack, 0u), 0) < 0.5f ? -1f : 1f;
            // Even tries use the base side and odd tries the other, so ten tries cover both sides.
            side = (t & 1) == 0 ? side : -side;
            float dist = 30f + 16f * FinalAscentSummitScree.Roll(r, 0), along = 4f + 18f * FinalAscentSummitScree.Roll(r, 1);
            return new Vector2(f.Anchor.x + side * dist, f.Anchor.z + along);
        }

        /// <summary>
        /// The cap's slot t: one of sixteen directions around the stack, near the one facing the anchor, 6-9 m out.
        /// </summary>
        private static Vector2 Camp0MushAt(Field f, uint seed, Vector2 stack, int t)
        {
            uint r = FinalAscentSummitScree.Mix(seed, Camp0SaltCap, (uint)(1 + t));
            float dirX = f.Anchor.x - stack.x, dirZ = f.Anchor.z - stack.y;
            float dirLen = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
            int best = 0;
            float bestDot = -2f;
            for (int k = 0; k < 16; k++)
            {
                // With the stack on the anchor there is no direction; every dot is 0 and direction
                // 0 is used.
                float dot = dirLen > 0.01f ? (FinalAscentStartRelief.DirX(k) * dirX + FinalAscentStartRelief.DirZ(k) * dirZ) / dirLen : 0f;
                if (dot > bestDot) { bestDot = dot; best = k; }
            }
            int offset = Mathf.Min((int)(FinalAscentSummitScree.Roll(r, 2) * 5.0f), 4) - 2; // -2..+2 steps around the best direction
            // The mask wraps the index into 0 to 15, so best 0 with offset -2 gives 14.
            int d = (best + offset) & 15;
            float dist = 6f + 3f * FinalAscentSummitScree.Roll(r, 1);
            return new Vector2(stack.x + FinalAscentStartRelief.DirX(d) * dist, stack.y + FinalAscentStartRelief.DirZ(d) * dist);
        }

        /// <summary>
        /// A supply spot: a seeded distance along and beside the path, the side alternating with index and try.
        /// </summary>
        private static Vector2 Camp0SupplyAt(Field f, uint seed, float kitSide, StartSupply def, int s, int j, int t)
        {
            // The seed packs supply, copy and try into one number; this stays distinct only while
            // copies and tries stay below 16.
            uint r = FinalAscentSummitScree.Mix(seed, Camp0SaltSupply, (uint)((s * 16 + j) * 16 + t));
            // Sides alternate with copy and try, so a retry moves across the path.
            float side = ((j + t) & 1) == 0 ? kitSide : -kitSide;
            float dz = def.DzMin + (def.DzMax - def.DzMin) * FinalAscentSummitScree.Roll(r, 0);
            float dx = def.DxMin + (def.DxMax - def.DxMin) * FinalAscentSummitScree.Roll(r, 1);
            float z = f.Anchor.z + dz;
            return new Vector2(PathX(f, z) + side * dx, z);
        }

        /// <summary>
        /// The shared test: inside the field's margins and clear of the keep-outs (the plan's own range skipped
        /// unless own) and of the already placed spots.
        /// </summary>
        private static bool Camp0Clear(Field f, Camp0Plan plan, List<Spot> placed, bool own, int skip, float x, float z, float r, float edge)
        {
            // The far z margin is a fixed 30 m and ignores edge.
            if (x < f.X0 + edge || x > f.Right - edge || z < f.Z0 + edge || z > f.Zf - 30f) return false;
            for (int i = 0; i < f.KeepOut.Count; i++)
            {
                // Unless own is set, the plan's own keep-outs (KeepFrom to KeepTo) are ignored, so
                // a placement can land on the spot it reserved; skip leaves out one more entry,
                // such as the stack when its cap is tested.
                if (i == skip || !own && plan != null && i >= plan.KeepFrom && i < plan.KeepTo) continue;
                if (Camp0Touch(f.KeepOut[i], x, z, r)) return false;
            }
            if (placed != null)
                foreach (Spot one in placed) if (Camp0Touch(one, x, z, r)) return false;
            return true;
        }

        private static bool Camp0Touch(Spot one, float x, float z, float r)
        {
            // The 0.3 m adds a gap between discs; for example, radii 1.5 and 1.5 need more than
            // 3.3 m between centres.
            float dx = one.X - x, dz = one.Z - z, min = one.R + r + 0.3f;
            return dx * dx + dz * dz < min * min;
        }

        /// <summary>The stack at least 34 m from the anchor, clear, out of the sight cone and 19 m off the path.</summary>
        private static bool Camp0StackOk(Field f, Camp0Plan plan, List<Spot> placed, bool own, Vector2 at)
        {
            float vx = at.x - f.Anchor.x, vz = at.y - f.Anchor.z;
            // The squared distances are compared, which avoids a square root.
            if (vx * vx + vz * vz < 34f * 34f) return false;
            if (!Camp0Clear(f, plan, placed, own, -1, at.x, at.y, 7f, 49f) || InSightCone(f, at.x, at.y, 7f)) return false;
            // The path is tested at the stack's z and 7 m either side along z, since the path can
            // bend across the stack's length.
            for (int k = -1; k <= 1; k++)
                if (Mathf.Abs(at.x - PathX(f, at.y + k * 7f)) < 19f) return false;
            return true;
        }

        private static void Camp0Try(string what, Action part)
        {
            // A failing part only logs a warning, so the other parts of the camp still run.
            try { part(); }
            catch (Exception e) { Plugin.Log.LogWarning($"{Tag} Start camp 0 {what}: failed ({e.Message}) - the other parts stay."); }
        }

        /// <summary>The kit: the two spare bags, taken from the wreck and laid down on the plot.</summary>
        private static void Camp0Luggage(PlateauPlot plot, Camp0Plan plan, List<Spot> placed, Camp0Tally tally)
        {
            Field f = plot.F;
            SpawnPool pool = FinalAscentChain.LuggagePool(f.Kind);
            for (int j = 0; j < Camp0KitBags.Length; j++)
            {
                float side = j == 0 ? plan.Side : -plan.Side;
                Vector2 at = default(Vector2);
                bool found = false;
                // A bag with no planned slot (-1) starts at slot 0.
                for (int t = Mathf.Max(plan.BagT[j], 0); t < Camp0Spots.Length && !found; t++)
                {
                    at = Camp0BagAt(f, side, t);
                    // The planned slot was already cleared against the keep-outs and is only
                    // checked for laid ground; any later slot must also be clear of everything
                    // placed, with the plan's own keep-outs ignored.
                    found = plot.Laid(at.x, at.y) && (t == plan.BagT[j] || Camp0Clear(f, plan, placed, false, -1, at.x, at.y, 1.5f, 14f));
                }
                if (!found)
                {
                    tally.Missing++;
                    Plugin.Log.LogWarning($"{Tag} Start kit: no ground for the bag {Camp0KitBags[j]} - left in the wreck.");
                    continue;
                }
                GameObject bag = Camp0TakeBag(plot.Group, Camp0KitBags[j], Camp0SmallFamily, out bool sleeper);
                if (bag == null)
                {
                    tally.Missing++;
                    Plugin.Log.LogWarning($"{Tag} Start kit: bag {Camp0KitBags[j]} not in the wreck - no kit luggage there.");
                    continue;
                }
                // The yaw comes from the plot's seeded roll, so each bag faces the same way for a
                // given seed.
                float yaw = plot.Roll(Camp0SaltBag, 1 + j, 0) * 360f;
                float fitted = plot.MeshHeight(at.x, at.y, out var faceNormal);
                if (!Camp0Pose(bag, at.x, at.y, yaw, faceNormal, (wx, wz) => plot.MeshHeight(wx, wz, out _), 0.05f, 2f, out var fold, out _, out _))
                    Plugin.Log.LogWarning($"{Tag} Start kit: bag {Camp0KitBags[j]} has no mesh to lay down.");
                FinalAscentSegments.FromPool(bag, pool);
                Camp0Note(plot, bag, Camp0KitBags[j], sleeper, false, pool, fold, new Vector3(at.x, fitted, at.y), 0f, yaw);
                tally.Sleepers += sleeper ? 1 : 0; tally.Clones += sleeper ? 0 : 1;
                // The spot is reserved on the plot and added to placed so later parts keep clear
                // of it.
                plot.Reserve(at.x, at.y, 1.5f, false, "kit bag");
                placed.Add(new Spot { X = at.x, Z = at.y, R = 1.5f, Rock = false, Hard = true });
            }
        }

        private static GameObject Camp0TakeBag(Transform kit, string plain, string family, out bool sleeper)
        {
            sleeper = false;
            Transform wreck = _wreck;
            if (wreck == null) return null;
            GameObject hidden = Camp0Sleeper(wreck, plain);
            if (hidden != null && !ForceKitFallback)
            {
                // The sleeper is moved out of the wreck with its world pose kept; a bag taken this
                // way is no longer found by later searches of the wreck.
                hidden.transform.SetParent(kit, true);
                // The ground casts are turned off before activation so they cannot move the bag on
                // Start and undo the pose set later.
                Camp0Quiet(hidden);
                hidden.SetActive(true);
                sleeper = true;
                return hidden;
            }
            // This branch is reached when no sleeper exists or the fallback is forced; in the
            // forced case the hidden sleeper is cloned and stays in the wreck.
            GameObject donor = hidden ?? Camp0Donor(wreck, family);
            if (donor == null) return null;
            GameObject bag = Camp0Clone(donor, kit);
            Camp0Quiet(bag);
            bag.SetActive(true);
            return bag;
        }

        /// <summary>Inactive luggage child of the wreck with the given plain name.</summary>
        private static GameObject Camp0Sleeper(Transform wreck, string plain)
        {
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                // Only inactive children named the same with a Luggage part count as sleepers.
                if (!child.gameObject.activeSelf && FinalAscentNames.Plain(child.name) == plain
                 && child.GetComponent<Luggage>() != null)
                    return child.gameObject;
            }
            return null;
        }

        private static GameObject Camp0Donor(Transform wreck, string family)
        {
            for (int i = 0; i < wreck.childCount; i++)
            {
                Transform child = wreck.GetChild(i);
                // A null plain name is read as empty, which matches only an empty family.
                if ((FinalAscentNames.Plain(child.name) ?? "").StartsWith(family, StringComparison.Ordinal)
                 && child.GetComponent<Luggage>() != null)
                    return child.gameObject;
            }
            return null;
        }

        /// <summary>Clone of a wreck bag, instantiated under an inactive stage when needed, then handed over to the plot's group.</summary>
        private static GameObject Camp0Clone(GameObject source, Transform kit)
        {
            GameObject stage = null;
            // A clone made under an active parent would run its Awake and start logic at once; the
            // inactive stage delays that until the view IDs are renewed and the name is changed.
            if (kit.gameObject.activeInHierarchy)
            {
                stage = new GameObject("FA_StartCopyStage");
                stage.SetActive(false);
            }
            GameObject bag = UnityEngine.Object.Instantiate(source, stage != null ? stage.transform : kit, true);
            FinalAscentSegments.FreshViewIDs(bag);
            FinalAscentNames.Unbrand(bag);
            bag.name = "FA_StartKitBag";
            // The clone is moved with world position kept, and the stage is then destroyed, which
            // leaves it empty.
            if (stage != null) { bag.transform.SetParent(kit, true); UnityEngine.Object.Destroy(stage); }
            return bag;
        }

        /// <summary>Stops the bag's ground casts from running on Start.</summary>
        private static void Camp0Quiet(GameObject bag)
        {
            foreach (var cast in bag.GetComponentsInChildren<CastToGround>(true)) cast.castOnStart = false;
        }

        /// <summary>
        /// Seat a kit bag on the ground: its mesh box centre moved over (x, z), turned by yaw then lean, and
        /// lifted by the highest ground excess over its four lowest corners (clamped to ±maxLift, minus sink).
        /// When no corner reads ground, the fallback height is used, or no lift at all.
        /// </summary>
        private static bool Camp0Pose(GameObject bag, float x, float z, float yaw, Vector3 lean,
            Func<float, float, float> ground, float sink, float maxLift, out Vector3 at, out float lifted, out float bottom,
            float fallback = float.NaN)
        {
            at = bag.transform.position; lifted = 0f; bottom = at.y;
            Luggage lug = bag.GetComponentInChildren<Luggage>(true);
            if (lug == null || !Camp0BagBox(lug.transform, out var box)) return false;
            Transform body = lug.transform;
            // The mount is read again after the shift because the yaw and lean turns must pivot
            // about the box centre where it now stands, not where it stood before the bag moved.
            Vector3 mount = body.TransformPoint(box.center);
            bag.transform.position += new Vector3(x - mount.x, 0f, z - mount.z);
            mount = body.TransformPoint(box.center);
            Camp0Turn(bag.transform, mount, Quaternion.AngleAxis(yaw, Vector3.up));
            Camp0Turn(bag.transform, mount, FinalAscentSegments.CrateTurn(bag, lean));
            List<Vector3> corner = new List<Vector3>(8);
            for (int i = 0; i < 8; i++)
                corner.Add(body.TransformPoint(box.center + Vector3.Scale(box.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
            // Sorting by height makes the first four corners the bottom face after yaw and lean;
            // only those are tested against the ground.
            corner.Sort((a, b) => a.y.CompareTo(b.y));
            float excess = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                float g = ground(corner[i].x, corner[i].z);
                // A NaN ground reading is skipped, so one corner off the mesh does not decide the
                // lift; the largest excess is the corner sunk deepest.
                if (!float.IsNaN(g)) excess = Mathf.Max(excess, g - corner[i].y);
            }
            if (float.IsNegativeInfinity(excess))
                excess = float.IsNaN(fallback) ? 0f : fallback - corner[0].y;
            // The clamp keeps a bad ground reading from throwing the bag far; for example, an
            // excess of 3.4 with maxLift 2 and sink 0.05 gives a lift of 1.95.
            lifted = Mathf.Clamp(excess, -maxLift, maxLift) - sink;
            bag.transform.position += Vector3.up * lifted;
            at = bag.transform.position;
            // This is the lowest corner after the lift, since the lift moves every corner by the
            // same amount.
            bottom = corner[0].y + lifted;
            return true;
        }

        /// <summary>The box of all child meshes' bounds corners, in the body's local space.</summary>
        private static bool Camp0BagBox(Transform body, out Bounds local)
        {
            local = default(Bounds);
            bool any = false;
            foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Bounds mesh = filter.sharedMesh.bounds;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 c = mesh.center + Vector3.Scale(mesh.extents, new Vector3(
                        (k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f));
                    // Each mesh corner goes through its own transform into the body's space, so
                    // child offsets and scales are counted.
                    Vector3 p = body.InverseTransformPoint(filter.transform.TransformPoint(c));
                    // The first corner starts the box so the origin is not pulled in.
                    if (!any) { local = new Bounds(p, Vector3.zero); any = true; }
                    else local.Encapsulate(p);
                }
            }
            return any;
        }

        /// <summary>Turns a transform about a world pivot.</summary>
        private static void Camp0Turn(Transform what, Vector3 pivot, Quaternion turn)
        {
            what.position = pivot + turn * (what.position - pivot);
            what.rotation = turn * what.rotation;
        }

        /// <summary>Records a laid bag and adds it to the plot's print.</summary>
        private static void Camp0Note(PlateauPlot plot, GameObject bag, string label, bool sleeper, bool climb, SpawnPool pool,
            Vector3 at, Vector3 fold, float stack, float yaw)
        {
            Camp0Bags.Add(new Camp0Record { Bag = bag, Label = label, Sleeper = sleeper, Climb = climb, Pool = pool, At = at, Stack = stack });
            StartPrint print = plot.Print;
            if (print == null) return;
            print.Add('k', FinalAscentGeneration.StableHash(label));
            print.Add('k', (int)pool);
            print.At('k', fold.x);
            print.At('k', fold.y);
            print.At('k', fold.z);
            // The yaw is stored in quarter degrees as a whole number.
            print.Add('k', Mathf.RoundToInt(yaw * 4f));
            print.Add('k', StartPrint.Flags(bag));
        }
    }
}
