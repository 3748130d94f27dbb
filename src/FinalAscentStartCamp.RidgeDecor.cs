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
    }
}
