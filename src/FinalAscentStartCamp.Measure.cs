/*
 * Picks the spot where a start site's walk begins and records what surrounds it, using downward
 * raycasts that only accept the site's own non-water, non-lava colliders (OwnAt). Measure chooses
 * a join row and a floor height by one of four paths: a fixed dome front, a foot camp, the first
 * camp, or a row search with ditch and dam handling. It then samples a height grid, per-corner
 * edges, a bridge grid and water planes, and encodes them into a string. That string is decoded
 * back into a Field for a probe, and the scan, scree and mod measures add keyed entries to a
 * sorted tail. If the tail ends up non-empty, the string is encoded again. OwnAt reads the static
 * _topCamp, PlateRoots, _foot and the shared Hits buffer, so Measure sets _topCamp and PlateRoots
 * before its first raycast.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TrueFinalAscent
{
    // The spot a custom start lands the peak on - where the walk may begin is chosen here, on
    // the generated ground. Every grid height stands on real non-water ground of the biome's
    // own, or NaN. Sits in Client because the ground cache and the column bounds are Load-only fields.
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Returns the encoded start string, or null with why set. That happens only when the foot
        /// search finds no ground, or when the row search finds no row with enough own ground.
        /// </summary>
        private static string Measure(ChainInstance place, Vector3 entry, char letter, out string why)
        {
            why = null;
            StartSides sides = FinalAscentStartStyles.Of(place).Sides;
            // Plate rock turns off the ditch search, the dam search and the edge scan, and encodes
            // style '1'.
            bool plateRock = sides == StartSides.Rock;
            // the ground the grid stands on follows the site's context
            Transform gr = GroundOf(place).transform;

            // only custom sites are ever the first camp
            bool firstCamp = _foot == null && place.Down && place.Index == 0;
            // Custom tables apply only to a non-first-camp plate site with no ModId where
            // FindPlates finds at least one plate; they encode style '2'.
            bool customTables = !firstCamp && sides == StartSides.Plates && place.ModId == null && FindPlates(gr) > 0;
            // With PlateRoots empty, OwnAt stops filtering map-layer colliders by OnPlate, so this
            // must run before any raycast below.
            if (!customTables) PlateRoots.Clear();   // adopted colliders are measurable only on a fresh custom site
            // OwnAt skips colliders named "Wall" unless they sit under this transform, so only the
            // first camp's own walls can count as ground.
            _topCamp = firstCamp && place.Campfire != null ? place.Campfire.transform : null;
            // Terrain is always hit; the map layer is added for plate rock, custom tables and the
            // first camp.
            int mask = (1 << TerrainLayer) | ((plateRock || customTables || firstCamp) ? (1 << MapLayer) : 0);  // what OwnAt hits per mode
            // Heights are encoded as sixteenths of a metre relative to this whole-metre base; for
            // example, entry.y 103.4 gives yBase 103.
            int yBase = Mathf.RoundToInt(entry.y);                                          // camp-relative rows
            int groundX = Mathf.RoundToInt(entry.x), entryZ = Mathf.RoundToInt(entry.z);
            // Rays start 31 m above the entry and run 192 m, so they reach entry.y - 161, just
            // below zLow.
            float probeY = entry.y + 30f + 1f;                                              // above the ledge lip
            float length = 192f;
            float zLow = entry.y - 160f, zHigh = entry.y + 30f;
            // the solo spec's signed StartFront drives this site's grid and floor
            FinalAscentSolo.Spec spec = FinalAscentSolo.FirstDome(place) ? FinalAscentSolo.Of(place.Kind) : null;
            Vector3? editFront = spec != null && spec.StartFront != null ? (Vector3?)(spec.StartFront.Value + place.Offset) : null;
            // The top of the grid band is straight + gridReach. Example: with no spec reach, the
            // first camp gets 6 m and every other site gets 24 m.
            float gridReach = editFront != null && !float.IsNaN(spec.StartReach) ? spec.StartReach : (firstCamp ? 6f : 24f);  // first camp keeps its own fixed band
            float spanZ = float.NaN;
            // damCol stays -1 and spanZ stays NaN unless DamAt finds a dam or slab crest.
            int damCol = -1;
            Walls(out int wallL, out int wallR);
            if (_foot != null) FootWalls(place, ref wallL, ref wallR);  // a per-mode foot camp stands inside its own walls
            int zf, r0; float straight, target, hazardTop;
            bool ledge;

            // A spec front fixes both the join row and the floor without any search.
            if (editFront != null)
            {
                zf = Mathf.RoundToInt(editFront.Value.z);
                // Example: front y 105.53 and yBase 103 give 2.53 * 16 = 40.48, so r0 is 40,
                // straight is 105.5 and target is 101.5.
                r0 = Mathf.RoundToInt((editFront.Value.y - yBase) * 16f);   // the column's own rounding to float rows
                straight = yBase + r0 / 16f;
                target = straight - 4f;
                hazardTop = float.NaN;
                // ledge makes openTop the target, so the grid accepts ground only from 4 m under
                // the floor.
                ledge = true;
            }
            else if (_foot != null)
            {
                zf = FootSearch(gr, mask, groundX, entryZ, probeY, length, zLow, zHigh);
                // FootSearch signals failure with int.MinValue.
                if (zf == int.MinValue) { why = "no own ground above the foot camp"; return null; }
                r0 = Mathf.RoundToInt((entry.y - yBase) * 16f);             // the column's own rounding to float rows
                straight = yBase + r0 / 16f;
                target = straight - 4f;
                // PastDitch scans forward from zf and returns zf when no row qualifies, so moved
                // is never negative.
                int moved = (plateRock || customTables) ? 0 : PastDitch(gr, mask, groundX, zf, target, probeY, length, zLow, zHigh, FootNeed()) - zf;
                zf += moved;
                // FootMedian is measured only for this log line; it does not change the spot.
                Plugin.Log.LogInfo(string.Format("{0} Foot spot: join row z {1} ({2} past the camp", Tag, zf, zf - entryZ)
                    + (moved > 0 ? string.Format(", ditch bridged {0} m", moved) : "")
                    + string.Format("), floor plan {0:F1} vs measured median ", straight)
                    + string.Format("{0:F1} (calibrates FootFloorLift).", FootMedian(gr, mask, groundX, zf, probeY, length, zLow, zHigh)));
                hazardTop = float.NaN;
                // A foot camp counts as a ledge only when a ditch was bridged.
                ledge = moved > 0;
            }
            else if (firstCamp)
            {
                // The top camp stands on the headline biome's own ground: the floor is
                // measured straight under the entry, the join row is the first row with
                // enough own ground near that floor.
                r0 = Mathf.RoundToInt((entry.y - yBase) * 16f);
                straight = yBase + r0 / 16f;
                target = straight - 4f;
                int reach = 25;                                   // the grid's 96 m reach
                // With 25 samples across 96 m, enough is max(3, ceil(7.5)) = 8.
                int enough = Mathf.Max(3, Mathf.CeilToInt(reach * 0.3f));
                zf = int.MinValue;
                // Looks from 8 m before to 60 m past the entry in 2 m steps, accepting ground only
                // within straight - 10 .. straight + 6, and stops at the first row with 8 or more
                // hits.
                for (int z = entryZ - 8; z <= entryZ + 60 && zf == int.MinValue; z += 2)
                {
                    int count = 0;
                    for (int x = groundX - 48; x <= groundX + 48; x += 4)
                        count += !float.IsNaN(OwnAt(gr, mask, new Vector3(x, probeY, z), length, straight - 10f, straight + 6f)) ? 1 : 0;
                    if (count >= enough) zf = z;
                }
                string via = zf != int.MinValue ? "join row z " + zf + " (" + (zf - entryZ) + " past the entry)" : "no top ground near the floor";
                // Unlike the other searches, a miss here does not fail: the join falls back to 10
                // m past the entry.
                zf = zf != int.MinValue ? zf : entryZ + 10;
                Plugin.Log.LogInfo(string.Format("{0} Start spot (descent first): floor {1:F1} = the top camp's, {2}.", Tag, straight, via));
                hazardTop = float.NaN;
                ledge = false;
            }
            else
            {
                // The first row with enough own ground across the band, from a little before
                // the entry onwards.
                int reach = 25;                                   // the grid's 96 m reach
                int enough = Mathf.Max(3, Mathf.CeilToInt(reach * 0.3f));
                zf = int.MinValue;
                // Starts 40 m before the entry, so ground that begins behind the entry still
                // counts; the search stops at the first qualifying row.
                for (int z = entryZ - 40; z <= entryZ + SearchAhead && zf == int.MinValue; z += 2)
                {
                    int count = 0;
                    for (int x = groundX - 48; x <= groundX + 48; x += 4)
                        count += !float.IsNaN(OwnAt(gr, mask, new Vector3(x, probeY, z), length, zLow, zHigh)) ? 1 : 0;
                    if (count >= enough) zf = z;
                }
                if (zf == int.MinValue) { why = "no own ground before the beginning"; return null; }

                // Plateau height and a safe floor: the median of the own ground in the first
                // rows, and never at or under the water top there.
                List<float> level = new List<float>();
                // Mathf.Max returns a when a > b, else b. A NaN start therefore gives way to the
                // first water height found.
                float fogTop = float.NaN;
                // Samples six rows from zf to zf + 20 across 25 columns, up to 150 points.
                for (int dz = zf; dz < zf + 24; dz += 4)
                    for (int x = groundX - 48; x <= groundX + 48; x += 4)
                    {
                        Vector3 at = new Vector3(x, probeY, dz);
                        float floor = OwnAt(gr, mask, at, length, zLow, zHigh);
                        // The row at zf repeats the search's own rays, so level holds at least
                        // enough values and the median index below is always valid.
                        if (!float.IsNaN(floor)) level.Add(floor);
                        float water = WaterAt(gr, at, length, zLow);
                        if (!float.IsNaN(water)) fogTop = Mathf.Max(fogTop, water);
                    }
                level.Sort();
                // Example: nine sorted values give index 4, so a single deep or high column cannot
                // move the floor.
                straight = level[level.Count / 2];      // median of the move band: a kettle or gully in one column moves nothing
                // Example: a median of 100.2 under water at 100.8 lifts the floor to 101.8.
                if (!float.IsNaN(fogTop)) straight = Mathf.Max(straight, fogTop + 1f);
                r0 = Mathf.RoundToInt((straight - yBase) * 16f);
                // The floor is snapped again to a sixteenth so straight and r0 agree.
                straight = yBase + r0 / 16f;
                // Example: straight 101.8125 with water 100.8 gives max(97.8125, 101.3) = 101.3,
                // so dry ground must stand above the water.
                target = float.IsNaN(fogTop) ? straight - 4f : Mathf.Max(straight - 4f, fogTop + 0.5f);
                // A ditch at the biome front is crossed: the join moves on to the first row
                // with enough dry ground.
                int moved = (plateRock || customTables) ? 0 : PastDitch(gr, mask, groundX, zf, target, probeY, length, zLow, zHigh, enough) - zf;
                zf += moved;
                if (moved > 0)
                    Plugin.Log.LogInfo(string.Format("{0} Start spot: ditch at the biome front bridged - join {1} m further at z {2}, ", Tag, moved, zf)
                        + string.Format("ground from y {0:F1} (floor {1:F1}", target, straight)
                        + (float.IsNaN(fogTop) ? ")." : string.Format(", water {0:F1}).", fogTop)));

                // Hazard top over the camp band near zf; NaN when there is none.
                hazardTop = HazardTop(gr, zf, wallL, wallR);
                int bandX0 = wallL - WallMargin;
                int bandNx = Mathf.CeilToInt((wallR + WallMargin - bandX0) / 4f);
                // Plate rock has no dam. Custom tables always search with no height limit.
                // Otherwise a dam is searched for only when a hazard stands above the floor.
                damCol = plateRock ? -1
                       : customTables ? DamAt(gr, mask, groundX, zf, straight, float.PositiveInfinity, probeY, length, zLow, zHigh, enough, bandX0, bandNx, false, out spanZ)
                       : (float.IsNaN(hazardTop) || hazardTop <= straight) ? -1
                       : DamAt(gr, mask, groundX, zf, straight, hazardTop, probeY, length, zLow, zHigh, enough, bandX0, bandNx, true, out spanZ);
                if (damCol >= 0)
                {
                    float was = straight;
                    // The floor is rounded up to a sixteenth so it never sits below the crest.
                    // Example: a crest of 110.03 with yBase 103 gives 112.48, so r0 is 113 and
                    // straight is 110.0625.
                    r0 = Mathf.CeilToInt(((customTables ? PlateFloor(gr, mask, groundX, damCol, spanZ, probeY, length, zLow, zHigh) : Mathf.Min(spanZ, hazardTop)) - yBase) * 16f);
                    straight = yBase + r0 / 16f;
                    target = straight - 4f;
                    // The dam shift adds to moved, so ledge below becomes true.
                    moved += damCol - zf;
                    zf = damCol;
                    // HazardTop's z range depends on zf, so it is measured again at the new join.
                    hazardTop = HazardTop(gr, zf, wallL, wallR);
                    Plugin.Log.LogInfo(customTables
                        ? string.Format("{0} Start spot: slab table at the biome front - floor on its tops at y {1:F1} instead of {2:F1}, ", Tag, straight, was) + string.Format("join at z {0} (crest {1:F1}).", zf, spanZ)
                        : string.Format("{0} Start spot: dam behind the front - floor on its crest at y {1:F1} instead of {2:F1}, ", Tag, straight, was) + string.Format("join at z {0} (crest {1:F1}).", zf, spanZ));
                }
                else if (customTables)
                {
                    Plugin.Log.LogWarning(string.Format("{0} Start spot: slab table without a crest at the Alpine front - floor stays at y {1:F1}.", Tag, straight));
                }
                ledge = moved > 0 || damCol >= 0;
            }
            // A foot camp is open to the drop when its chain index is ShoreDown.
            bool openToDrop = _foot != null && FinalAscentChain.ShoreDown(_foot.Index);
            // This is the lowest height the grid accepts: target on a ledge, 4 m under the floor
            // for the first camp or an open drop, and 40 m under it otherwise.
            float openTop = ledge ? target : (firstCamp || openToDrop ? straight - 4f : straight - 40f);
            // Lift in sixteenths, capped at 60 m. Example: hazard at 105 over a floor of 101.5
            // gives 3.5 * 16 = 56.
            int straightUp = float.IsNaN(hazardTop) || hazardTop <= straight ? 0 : Mathf.CeilToInt(Mathf.Min(hazardTop - straight, 60f) * 16f);
            // Example: 56 / 16 = 3.5 m of lift needs RunFor(3.5) = 12 m of descent.
            int straightRun = RunFor(straightUp / 16f);
            if (!float.IsNaN(hazardTop))
                Plugin.Log.LogInfo(string.Format("{0} Start spot: hazard up to y {1:F1} (Gloom fog/lava heat), floor {2:F1} - ", Tag, hazardTop, straight)
                    + (straightUp > 0 ? string.Format("lift {0:F1} with descent {1} m.", straightUp / 16f, straightRun) : "no lift needed."));
            // The grid has nx cells of 4 m across the walls plus margin, and nx + 1 corners.
            int x0 = wallL - WallMargin, nx = Mathf.CeilToInt((wallR + WallMargin - x0) / 4f);
            // Outside foot camps, the grid starts Depth plus the lift run behind the join row.
            int z0 = _foot != null ? FootZ0(entry) : zf - Depth - straightRun;
            // A soft climb into a custom biome runs further past the entry.
            bool custom = editFront != null && FinalAscentStartStyles.Of(place).SoftJoin;
            // Rows are 4 m deep; a soft custom join extends the grid 60 m past the join instead of
            // Ahead.
            int nz = _foot != null ? (zf - z0 + Ahead) / 4 : (Depth + straightRun + (custom ? 60 : Ahead)) / 4;
            float[,] data = FinalAscentSummitScree.Empty(nx, nz);
            for (int ix = 0; ix < nx; ix++)
            {
                // Ticks the keep-alive once every 16 columns during the long raycast loops.
                if ((ix & 15) == 0) FinalAscentKeepAlive.Tick();
                for (int iz = 0; iz < nz; iz++)
                {
                    // Cell-centre rays start at straight + 60 and run 101 m, down to straight -
                    // 41, which covers the lowest openTop of straight - 40.
                    Vector3 from = new Vector3(x0 + (ix + 0.5f) * 4f, straight + 60f, z0 + (iz + 0.5f) * 4f);
                    // A cell is NaN when no own ground lies between openTop and straight +
                    // gridReach.
                    data[ix, iz] = OwnAt(gr, mask, from, 101f, openTop, straight + gridReach);
                }
            }
            if (firstCamp)
                Plugin.Log.LogInfo(string.Format("{0} Start spot (descent first): grid band -{1:F0}/+{2:F0}, ", Tag, 4f, gridReach)
                    + string.Format("{0} of {1} columns on the top ground.", JoinedColumns(data, nx, nz, z0, zf, 16f), nx + 1));
            if (editFront != null)
                Plugin.Log.LogInfo(string.Format("{0} Start spot: dome start - front fixed at z {1}, floor {2:F1}, band +{3:F0}, ", Tag, zf, straight, gridReach)
                    + string.Format("{0} of {1} columns on the biome ground.", JoinedColumns(data, nx, nz, z0, zf, 12f), nx + 1));

            float[,] edgeZ = FinalAscentSummitScree.Empty(nx + 1, 1), edgeY = FinalAscentSummitScree.Empty(nx + 1, 1);
            // The edge band uses the fixed 6 or 24 m top, not the spec's StartReach.
            if (!plateRock && !customTables) Edges(gr, mask, straight, openTop, straight + (firstCamp ? 6f : 24f), x0, nx, zf, edgeZ, edgeY);

            // The water planes in front of the biome: the primary one goes into the spots,
            // the others into the tail.
            List<WaterPlane> waterPlanes = WaterFrontPlanes(gr, zf, x0, nx, firstCamp ? straight - 10f : float.NegativeInfinity);
            // A negative index means no primary plane, which leaves all four water values NaN.
            int waterPrimary = WaterPrimary(waterPlanes);
            float waterY = waterPrimary >= 0 ? waterPlanes[waterPrimary].Top : float.NaN;
            float waterZ = waterPrimary >= 0 ? waterPlanes[waterPrimary].Near : float.NaN;
            float waterLeft = waterPrimary >= 0 ? waterPlanes[waterPrimary].Left : float.NaN, waterRight = waterPrimary >= 0 ? waterPlanes[waterPrimary].Right : float.NaN;
            bool wide = _foot != null ? _foot.Razed.Count > 0 : RazedRidges.Count > 0;
            // The bridge grid is 24 rows (96 m) from zf - 24; it is skipped only for plate rock
            // without razed ridges.
            int scanDepth = wide || !plateRock ? 24 : 0;
            float[,] bridge = scanDepth > 0 ? FinalAscentSummitScree.Empty(nx, scanDepth) : null;
            float scanLength = 90f, floorHigh = straight + (wide ? 48f : 24f);
            float bridgeFrom = ledge ? target : straight - 40f;
            string spotsExtra = null;
            // Only on a hazard dam is the bridge band moved to run from the hazard top to 4 m over
            // the crest, recorded in sixteenths as "band".
            if (scanDepth > 0 && damCol >= 0 && !plateRock && !customTables && !float.IsNaN(hazardTop))
            {
                bridgeFrom = hazardTop;
                // A NaN or infinite crest falls back to the floor.
                floorHigh = (float.IsNaN(spanZ) || float.IsInfinity(spanZ) ? straight : Mathf.Max(spanZ, straight)) + 4f;
                spotsExtra = N(Mathf.RoundToInt((bridgeFrom - yBase) * 16f)) + "," + N(Mathf.RoundToInt((floorHigh - yBase) * 16f));
            }
            for (int ix = 0; ix < nx && scanDepth > 0; ix++)
            {
                if ((ix & 15) == 0) FinalAscentKeepAlive.Tick();
                for (int iz = 0; iz < scanDepth; iz++)
                {
                    // Rays start at straight + 49 and run 90 m, down to straight - 41.
                    Vector3 from = new Vector3(x0 + (ix + 0.5f) * 4f, straight + 48f + 1f, zf - 24 + (iz + 0.5f) * 4f);
                    float cell = OwnAt(gr, mask, from, scanLength, bridgeFrom, floorHigh);
                    float cellWater = float.IsNaN(cell) ? float.NaN : WaterAt(gr, from, scanLength, cell - 1f);
                    bool coveredByWater = false;
                    for (int p = 0; p < waterPlanes.Count && !coveredByWater; p++)
                    {
                        WaterPlane plane = waterPlanes[p];
                        // A cell is covered when it lies less than 0.3 m above a plane top and
                        // inside that plane's x and z rectangle.
                        coveredByWater = cell < plane.Top + 0.3f && from.x >= plane.Left && from.x <= plane.Right && from.z >= plane.Near && from.z <= plane.Far;
                    }
                    // A cell becomes NaN when it has no ground, lies under a plane, has water over
                    // 0.3 m above it, is Busy, or is Roofed.
                    bridge[ix, iz] = float.IsNaN(cell) || coveredByWater || (!float.IsNaN(cellWater) && cellWater > cell + 0.3f) || Busy(gr, new Vector3(from.x, cell, from.z)) || Roofed(gr, mask, cell, from) ? float.NaN : cell;
                }
            }

            // Without primary water the spot is "-". Otherwise it holds the height above yBase and
            // the z past zf in sixteenths, and the x span floored and ceiled outward.
            string spots = float.IsNaN(waterY) ? "-" : N(Mathf.RoundToInt((waterY - yBase) * 16f)) + "," + N(Mathf.RoundToInt((waterZ - zf) * 16f))
                + "," + N(Mathf.FloorToInt(waterLeft * 16f)) + "," + N(Mathf.CeilToInt(waterRight * 16f));
            char style = plateRock ? '1' : customTables ? '2' : '0';
            // Ordinal keys keep the tail order, and so the encoding, the same on every culture.
            SortedDictionary<string, string> tail = new SortedDictionary<string, string>(StringComparer.Ordinal);
            string extra = WaterExtraText(waterPlanes, waterPrimary, yBase, zf);
            if (extra != null) tail["waters"] = extra;
            if (spotsExtra != null) tail["band"] = spotsExtra;   // "y0,y1" only where a custom bridge band replaced the structural span
            // The first encoding carries only the waters and band entries; the probe below reads
            // it back.
            string result = Encode(letter, yBase, x0, z0, nx, nz, groundX, zf, r0, wallL, wallR, style, data, straightUp, edgeZ, edgeY, bridge, spots, tail);
            // Probe is null when the string fails to decode; the measures are then skipped, but
            // Stamp still runs.
            StartProbe probe = Probe(place, result, letter, mask, yBase);
            if (probe != null)
            {
                MeasureScan(probe, tail);
                // Whenever the tail holds anything, the string is encoded and probed again so the
                // later measures see it. If that decode fails, the earlier probe is kept.
                if (tail.Count > 0)
                    probe = Probe(place, Encode(letter, yBase, x0, z0, nx, nz, groundX, zf, r0, wallL, wallR, style, data, straightUp, edgeZ, edgeY, bridge, spots, tail), letter, mask, yBase) ?? probe;
                MeasureBelow(probe, tail);
                MeasureWaters(probe, tail);
                MeasureMod(probe, tail);
            }
            FinalAscentStartPool.Stamp(tail);
            // The result is encoded again only when the tail is non-empty; an empty tail returns
            // the first encoding unchanged.
            if (tail.Count != 0)
                return Encode(letter, yBase, x0, z0, nx, nz, groundX, zf, r0, wallL, wallR, style, data, straightUp, edgeZ, edgeY, bridge, spots, tail);
            return result;
        }

        private static StartProbe Probe(ChainInstance place, string core, char letter, int mask, int baseY)
        {
            // Decoding the just-encoded core makes the probe's Field match exactly what consumers
            // will read.
            Field f = Decode(core, letter); if (f == null) return null;
            uint seed = PlanField(f, place);
            return new StartProbe { Place = place, F = f, Offset = place.Offset, Mask = mask, Base = baseY, Seed = seed };
        }

        private static void MeasureBelow(StartProbe probe, SortedDictionary<string, string> tail)
        {
            try
            {
                Field f = probe.F;
                Transform root = GroundOf(probe.Place).transform;   // the per-mode ground
                int[] fr = FrontCells(f);
                bool[] open = new bool[f.Nx + 1];
                // A corner is open when JoinAt finds no join column for it under this seed.
                for (int p = 0; p <= f.Nx; p++) open[p] = JoinAt(f, fr, p, probe.Seed).Col < 0;
                bool[] bridges = TopBridges(f, open);
                int edgeRow = OpenEndRow(f), staggerRow = OpenNoiseRow(f);
                float[,] edges = FinalAscentSummitScree.Empty(f.Nx + 1, 1);
                float fogTop = ScreeFogTop(root, f);
                int visited = 0, landed = 0, inFog = 0;
                float low = float.PositiveInfinity, high = float.NegativeInfinity;
                for (int pi = 0; pi <= f.Nx; pi++)
                {
                    if (!open[pi]) continue;
                    // Only a strip's first corner starts work; po then runs to the strip's last
                    // open corner.
                    if (pi > 0 && open[pi - 1]) continue;   // one column end per open strip
                    int po = pi;
                    while (po < f.Nx && open[po + 1]) po++;
                    // The bridge flag is checked at the strip's first corner and skips the whole
                    // strip.
                    if (bridges != null && bridges[pi]) continue;    // covered by the native plateau rock above
                    // A strip wider than one stride lands its lip points along the noisy end row.
                    bool stagger = po - pi + 1 >= 2 && staggerRow >= 1 && staggerRow < edgeRow;
                    for (int ocol = pi; ocol <= po; ocol++)
                    {
                        if ((visited++ & 15) == 0) FinalAscentKeepAlive.Tick();
                        float cx = f.CornerX(ocol);
                        if (cx < f.WallL || cx > f.WallR) continue;   // only inside the camp band: the lip never turns corners
                        int refRow = stagger ? staggerRow : edgeRow;
                        float refZ = stagger ? OpenNoisyEnd(f, cx, staggerRow, probe.Seed) : f.CornerZ(edgeRow);
                        float refSurface = Surface(f, cx, f.CornerZ(refRow), probe.Seed);
                        // A landing measured under the lip at the reference point's surface
                        // height.
                        float floor = ScreeLanding(root, probe.Mask, cx, refZ, refSurface);
                        if (float.IsNaN(floor)) continue;              // a pit or a cliff: the deck edge drops without scree
                        // Landings at or under the Gloom fog top are counted but not stored.
                        if (!float.IsNaN(fogTop) && floor <= fogTop) { inFog++; continue; }
                        edges[ocol, 0] = floor;
                        landed++; low = Mathf.Min(low, floor); high = Mathf.Max(high, floor);
                    }
                }
                // The scree entry is written only when at least one corner landed; any exception
                // leaves no entry.
                if (landed > 0)
                {
                    // 8 characters per corner is only the initial capacity.
                    StringBuilder sb = new StringBuilder(8 * (f.Nx + 1));
                    FinalAscentSummitScree.Write(sb, edges, f.Base);
                    tail[BelowKey] = sb.ToString();
                }
                if (visited > 0)
                    Plugin.Log.LogInfo(string.Format("{0} Start scree measure: {1} open columns, {2} land on own ground within ", Tag, visited, landed)
                        + string.Format("{0:F0} m", 80f) + (landed > 0 ? string.Format(" (y {0:F1}..{1:F1})", low, high) : "")
                        + (inFog > 0 ? string.Format(", {0} in the Gloom fog left out (top y {1:F1}).", inFog, fogTop) : "."));
            }
            catch (Exception ex) { Plugin.Log.LogWarning(Tag + " Start scree measure failed (" + ex.Message + ") - no scree, lip and skirt stay."); }
        }

        /// <summary>
        /// Only logs the water plan; the tail is not written.
        /// </summary>
        private static void MeasureWaters(StartProbe probe, SortedDictionary<string, string> tail)
        {
            Field f = probe.F;
            WaterPlan plan = WaterPlanOf(f);
            // Nothing is logged without a plan, or when the plan has no primary plane, no extra
            // planes and no band.
            if (plan == null || (float.IsNaN(f.WaterTop) && plan.Extras.Count == 0 && !plan.Banded)) return;
            // Invariant culture keeps the decimal point as '.' in the log.
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            List<string> plane = new List<string>();
            if (!float.IsNaN(f.WaterTop))
                plane.Add("plane y " + f.WaterTop.ToString("F1", inv) + " from z " + f.WaterNear.ToString("F1", inv)
                    + ", x " + f.WaterLeft.ToString("F0", inv) + ".." + f.WaterRight.ToString("F0", inv));
            foreach (WaterPlane extra in plan.Extras)
                plane.Add("further plane y " + extra.Top.ToString("F1", inv) + " from z " + extra.Near.ToString("F1", inv)
                    + ", x " + extra.Left.ToString("F0", inv) + ".." + extra.Right.ToString("F0", inv));
            if (plan.Banded) plane.Add("Gloom fill band y " + plan.BandLow.ToString("F1", inv) + ".." + plan.BandHigh.ToString("F1", inv));
            Plugin.Log.LogInfo(Tag + " Start waters measured: " + string.Join("; ", plane) + ".");
        }

        // The map's own heat zones and hazards ahead of the entry - the grid can only see
        // what stands as walkable ground - written into the tail's scan entry.
        private static void MeasureScan(StartProbe probe, SortedDictionary<string, string> tail)
        {
            try
            {
                Transform root = probe.Place.Root != null ? probe.Place.Root.transform : null;
                // Without a place root no scan entry is written.
                if (root == null) return;
                Field f = probe.F;
                int oasis = -1, onsen = -1;
                // Only active emitters are searched (includeInactive false).
                foreach (StatusEmitter emitter in root.GetComponentsInChildren<StatusEmitter>(false))
                {
                    if (emitter == null || !FinalAscentNames.Plain(emitter.name).StartsWith("heat zone", StringComparison.Ordinal)) continue;
                    string mark = MarkTwinOf(emitter.transform, root);
                    // Distance past the join row, rounded, with emitters behind it counted as 0.
                    int dist = Mathf.Max(0, Mathf.RoundToInt(emitter.transform.position.z - f.Zf));
                    // Keeps the nearest emitter per mark; -1 means none was found.
                    if (mark == "oasis") oasis = oasis < 0 ? dist : Mathf.Min(oasis, dist);
                    else if (mark == "onsen") onsen = onsen < 0 ? dist : Mathf.Min(onsen, dist);
                }
                List<Vector3> hazards = new List<Vector3>();
                MarkHazards<StickyCactus>(root, f, hazards);
                MarkHazards<Scorpion>(root, f, hazards);
                MarkHazards<TumbleWeed>(root, f, hazards);
                MarkHazards<VenusFlyTrap>(root, f, hazards);
                string result = "o" + N(oasis) + ",s" + N(onsen);
                // Each merged hazard is encoded as "x,y,z": x and y are rounded, z is rounded up.
                foreach (Vector3 hazard in MarkMerge(hazards))
                    result += ";" + N(Mathf.RoundToInt(hazard.x)) + "," + N(Mathf.RoundToInt(hazard.y)) + "," + N(Mathf.CeilToInt(hazard.z));
                tail["scan"] = result;
            }
            catch (Exception ex) { Plugin.Log.LogWarning(Tag + " Start scan failed (" + ex.Message + ") - no doubles rule, no hazard discs."); }
        }

        // The top of the hazards over the camp band - the Gloom fog, Gloom fields and
        // lava beds (kilns aside) - or NaN.
        private static float HazardTop(Transform root, int zf, int wallL, int wallR)
        {
            float top = float.NaN;
            // Covers the largest grid a capped 60 m lift could need: RunFor(60) = ceil(37.5) * 4 =
            // 152 m behind Depth.
            int zLow = zf - Depth - RunFor(60f), zHigh = zf + Ahead;
            // Gloom fog counts wherever it stands, with no footprint check, 8 m over its height.
            foreach (Peak.ForceFogShaderHeight fog in root.GetComponentsInChildren<Peak.ForceFogShaderHeight>(true))
                if (fog.fogType == Peak.ForceFogShaderHeight.FogTypes.Gloom)
                    top = Above(top, fog.transform.position.y + 8f);
            foreach (Peak.StatusFieldGloom field in root.GetComponentsInChildren<Peak.StatusFieldGloom>(true))
            {
                Vector3 at = field.transform.position, half = field.size * 0.5f;
                // Gloom fields count only when their footprint overlaps the band.
                if (Overlaps(at.x - half.x, at.x + half.x, at.z - half.z, at.z + half.z, wallL, wallR, zLow, zHigh))
                    top = Above(top, at.y + 8f);
            }
            foreach (Lava lava in root.GetComponentsInChildren<Lava>(true))
            {
                // Kilns are skipped, and so is lava without a mesh renderer.
                if (lava.isKiln) continue;
                MeshRenderer renderer = lava.GetComponentInChildren<MeshRenderer>(true);
                if (renderer == null) continue;
                Bounds b = renderer.bounds;      // world space: the blanket beds stand at their own level
                // Empty bounds (zero x size) are skipped; the top is the lava's height plus 2 m.
                if (b.size.x > 0f && Overlaps(b.min.x, b.max.x, b.min.z, b.max.z, wallL, wallR, zLow, zHigh))
                    top = Above(top, lava.transform.position.y + lava.height + 2f);
            }
            return top;
        }

        // The grid corners next to a column with own ground near the join row.
        private static int JoinedColumns(float[,] own, int nx, int nz, int z0, int zf, float reach)
        {
            // joined is per cell column; corners are counted afterwards.
            bool[] joined = new bool[nx];
            for (int ix = 0; ix < nx; ix++)
                for (int iz = 0; iz < nz && !joined[ix]; iz++)
                {
                    float z = z0 + (iz + 0.5f) * 4f;
                    // A column joins when any cell centre between zf - 24 and zf + reach has own
                    // ground.
                    joined[ix] = z >= zf - 24f && z <= zf + reach && !float.IsNaN(own[ix, iz]);
                }
            int count = 0;
            // A corner counts when either neighbouring column joined. Example: nx 3 with joined
            // F,T,F gives 2 of 4 corners.
            for (int p = 0; p <= nx; p++)
                count += (p > 0 && joined[p - 1]) || (p < nx && joined[p]) ? 1 : 0;
            return count;
        }

        // The run a lift needs, in whole 4 m rows.
        private static int RunFor(float lift)
        {
            // Lift divided by 0.4 gives a run, rounded up to whole 4 m rows. Example: 1 m gives
            // 2.5 m, which becomes one row of 4 m.
            return lift <= 0f ? 0 : Mathf.CeilToInt(lift / 0.4f / 4f) * 4;
        }

        /// <summary>
        /// NaN means no top yet, so the first y always wins.
        /// </summary>
        private static float Above(float top, float y) { return float.IsNaN(top) || y > top ? y : top; }
        /// <summary>
        /// Closed intervals: footprints that only touch the band still count.
        /// </summary>
        private static bool Overlaps(float x0, float x1, float z0, float z1, float xLow, float xHigh, float zLow, float zHigh)
        { return x1 >= xLow && x0 <= xHigh && z1 >= zLow && z0 <= zHigh; }

        private static void Walls(out int left, out int right)
        {   // land x bounds are the walls' footprint bounds, FinalAscentBuilder.Wall
            // Starting at 0 keeps the origin inside the bounds even if every offset lies on one
            // side.
            float l = 0f, rt = 0f;
            foreach (Vector3 off in FinalAscentBuilder.AllOffsets()) { l = Mathf.Min(l, off.x); rt = Mathf.Max(rt, off.x); }
            // Rounding outward keeps the whole footprint inside the walls.
            left = Mathf.FloorToInt(-WallInner + l);
            right = Mathf.CeilToInt(WallInner + rt);
        }

        // The own ground beneath a point, or NaN - the hit must be the biome's own collider.
        private static float OwnAt(Transform root, int mask, Vector3 from, float length, float low, float high)
        {
            // Uses the shared static Hits buffer, so hits beyond its length are not seen and calls
            // must not overlap.
            int hits = Physics.RaycastNonAlloc(from, Vector3.down, Hits, length, mask, QueryTriggerInteraction.Ignore);
            float best = float.NaN;
            for (int i = 0; i < hits; i++)
            {
                Collider c = Hits[i].collider;
                float y = Hits[i].point.y;
                if (c == null || y < low || y > high || !c.transform.IsChildOf(root)) continue;
                // Walls count as ground only under the first camp's own campfire.
                if (c.name.Contains("Wall") && (_topCamp == null || !c.transform.IsChildOf(_topCamp))) continue;
                if (Watery(c.transform) || c.GetComponentInParent<Lava>() != null) continue;  // water and lava are no footing
                if (PlateRoots.Count > 0 && c.gameObject.layer == MapLayer && !OnPlate(c.transform)) continue;  // adopted neighbours stay out of the ground
                if (_foot != null && Holder != null && c.transform.IsChildOf(Holder)) continue;
                // Keeps the highest accepted hit, so the order of hits in the buffer does not
                // matter.
                if (float.IsNaN(best) || y > best) best = y;
            }
            return best;
        }

        // Per corner column, the first z from behind the join row where own ground stands,
        // refined by bisection, and the height there.
        private static void Edges(Transform root, int mask, float level, float floorLow, float floorHigh, int x0, int nx, int zf, float[,] edgeZ, float[,] edgeY)
        {
            float length = 101f;
            // Each corner is searched in 1 m steps from zf - 24 to zf + 16.
            float zEnd = zf - 24f;
            for (int ix = 0; ix <= nx; ix++)
            {
                if ((ix & 15) == 0) FinalAscentKeepAlive.Tick();
                float x = x0 + ix * 4f;
                float firstSeen = float.NaN;
                for (float z0 = zEnd; z0 <= zf + 12f + 4f; z0++)
                    if (!float.IsNaN(EdgeProbe(root, mask, level, floorLow, floorHigh, x, z0, length))) { firstSeen = z0; break; }
                // A corner with no ground, or with ground already at the first step, keeps its
                // entry as created.
                if (float.IsNaN(firstSeen) || firstSeen <= zEnd) continue;
                // Four halvings narrow the step to 1/16 m. Example: first seen at 10, the edge
                // lands between 9.9375 and 10.
                float below = firstSeen - 1f, above = firstSeen;
                for (int i = 0; i < 4; i++)
                {
                    float mid = (below + above) * 0.5f;
                    if (float.IsNaN(EdgeProbe(root, mask, level, floorLow, floorHigh, x, mid, length))) below = mid; else above = mid;
                }
                edgeZ[ix, 0] = above;
                // above always has ground, so the stored height is a real hit.
                edgeY[ix, 0] = EdgeProbe(root, mask, level, floorLow, floorHigh, x, above, length);
            }
        }

        private static float EdgeProbe(Transform root, int mask, float level, float floorLow, float floorHigh, float x, float z, float length)
        {
            // Rays start 60 m over the level; only heights inside floorLow..floorHigh count.
            return OwnAt(root, mask, new Vector3(x, level + 60f, z), length, floorLow, floorHigh);
        }

        // The first row within 48 m past the join with enough dry own ground across the
        // band, or the join itself.
        private static int PastDitch(Transform root, int mask, int cx, int zf, float dry, float top, float reach, float low, float high, int need)
        {
            // Rows from zf to zf + 48 in 2 m steps, counting only own ground at or above dry.
            for (int z = zf; z <= zf + 48; z += 2)
            {
                int count = 0;
                for (int x = cx - 48; x <= cx + 48; x += 4)
                {
                    float y = OwnAt(root, mask, new Vector3(x, top, z), reach, low, high);
                    count += !float.IsNaN(y) && y >= dry ? 1 : 0;
                }
                if (count >= need) return z;
            }
            // With no qualifying row the join stays at zf, so the caller's move is 0.
            return zf;
        }
    }
}
