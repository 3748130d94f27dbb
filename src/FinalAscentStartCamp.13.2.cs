using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        // Optional extra bank: behind a water edge the ground climbs to the column's bank height
        // (kept within 18 m of the shaped height) over 24 m, and past the bank line it runs down
        // the bank's slope for at most 24 m more.
        private static void BankAt(Field f, Form m, int x, int z, float pz, float s, ref float h)
        {
            WaterPlan water = _water;
            // Every guard leaves h as the shaped height; the bank only applies to the field and
            // plot the water plan was built for.
            if (!ExtraBanks || water == null || water.Extras.Count == 0 || !ReferenceEquals(water.Of, f) || f.Plot == null) return;
            // A new Form invalidates the per-column cache, so columns, front cells and the
            // extra-bank count are rebuilt once per shaped form.
            if (!ReferenceEquals(water.Shaped, m))
            {
                water.Shaped = m;
                water.Columns = new BankColumn[f.Nx + 1];
                water.Front = FrontCells(f);
                water.ExtraBanked = 0;
            }
            // Columns are built lazily on first use and then reused for every row of that column.
            BankColumn column = water.Columns[x] ?? (water.Columns[x] = WaterBankColumn(f, m, water, x));
            if (!column.On) return;
            float near = OwnNear(f.Own, f.Nx, f.Nz, x, z);
            // With s = 10 and a bank height of 40, top is held to 28, so the climb never exceeds
            // 18 m.
            float top = Mathf.Clamp(column.Y, s - 18f, s + 18f);
            m.Deep[x, z] = false;
            if (pz <= column.Z)
            {
                // The ramp input runs from 0 at 24 m before the bank line to 1 at the line, so h
                // eases from s up to top.
                h = s + (top - s) * FinalAscentSummitScree.Smooth((pz - (column.Z - 24f)) / 24f);
                // Inside the 24 m ramp the pulled-down height may not sink below the lower of the
                // ramp and the bank; outside the ramp no floor applies.
                float floor = pz > column.Z - 24f ? Mathf.Min(h, column.Y) : float.NegativeInfinity;
                float dx = f.CornerX(x) - f.Anchor.x;
                float dz = pz - f.Anchor.z;
                // Only well away from the start (30 m): own ground far above drops the cell, ground
                // close above pulls the bank just under it.
                if (!float.IsNaN(near) && dx * dx + dz * dz >= 900f)
                {
                    // Own ground more than 6 m above marks the cell as deep and keeps the ramp
                    // height.
                    if (near > h + 6f)
                    {
                        m.Deep[x, z] = true;
                        return;
                    }
                    // Own ground within 3 m below to 6 m above caps h 0.4 m under it, but never
                    // below the floor.
                    if (near > h - 3f)
                        h = Mathf.Max(Mathf.Min(h, near - 0.4f), floor);
                }
                return;
            }
            float low = OwnLow(f.Own, f.Nx, f.Nz, x, z);
            // Past the bank line the ground drops by Slope per metre, e.g. slope 0.5 at 10 m past
            // gives Y - 5.
            float run = column.Y - column.Slope * (pz - column.Z);
            // Beyond 24 m past the line, or with no own cell around the corner, the cell is left
            // empty (NaN); otherwise it stays no lower than 0.4 m under the lowest own cell.
            h = pz > column.Z + 24f || float.IsNaN(low) ? float.NaN : Mathf.Max(run, low - 0.4f);
            // A NaN h makes this comparison false, so empty cells are never deep.
            m.Deep[x, z] = near > h + 6f;
            // BankEnd is set only where the bank run still sits above the own ground, 4 m past
            // this row; ShapeEdges uses it to skip normal joins for such columns.
            if (!float.IsNaN(h) && run > low - 0.4f)
                m.BankEnd[x] = pz + 4f;
        }

        // Decides per corner column where the shaped ground ends, which ends get a raised lip,
        // and publishes the result in _edges for the later passes.
        private static void ShapeEdges(Field f, Form m, uint seed)
        {
            int nx = f.Nx;
            int nz = f.Nz;
            int[] front = FrontCells(f);
            var plan = new EdgePlan
            {
                Of = m,
                Open = new bool[nx + 1],
                Lip = new bool[nx + 1],
                Noisy = new bool[nx + 1],
                End = new float[nx + 1],
                Row = new int[nx + 1]
            };
            // Published before the passes below so that they and the later helpers see the same
            // plan.
            _edges = plan;
            int endRow = OpenEndRow(f);
            bool soft = SoftJoins(f);
            for (int x = 0; x <= nx; x++)
            {
                Join join = JoinAt(f, front, x, seed);
                plan.Row[x] = -1;
                // No own ground next to this column: it stays open, ends on the open end row and
                // always gets a lip.
                if (join.Col < 0)
                {
                    plan.Open[x] = true;
                    plan.Lip[x] = true;
                    plan.End[x] = f.CornerZ(endRow);
                    plan.Row[x] = endRow;
                }
                else if (!join.Bank && float.IsNegativeInfinity(m.BankEnd[x]))
                {
                    // A snapped front row wins; otherwise the join's z is turned into a 4 m row
                    // index and clamped to the grid.
                    int row = m.Snap[x] >= 0 ? m.Snap[x] : Mathf.Clamp(Mathf.FloorToInt((join.Z - f.Z0) / 4f), 0, nz);
                    float y = m.Corner[x, row];
                    // A column whose corner at that row is empty keeps Row = -1 and is skipped by
                    // the lip pass.
                    if (!float.IsNaN(y))
                    {
                        plan.End[x] = m.Snap[x] >= 0 ? m.FrontZ[x] : f.CornerZ(row);
                        plan.Row[x] = row;
                        // A lip is raised only on hard joins where the shaped corner and the join
                        // differ by more than 2 m.
                        plan.Lip[x] = !soft && Mathf.Abs(y - join.Y) > 2f;
                    }
                }
            }

            // Runs of at least two open columns end on a noisy row instead of a straight one.
            int noiseRow = OpenNoiseRow(f);
            for (int x = 0; x <= nx; x++)
            {
                // Only the first column of each open run starts a scan, so each run is handled
                // once.
                if (!plan.Open[x] || (x > 0 && plan.Open[x - 1])) continue;
                int last = x;
                while (last < nx && plan.Open[last + 1]) last++;
                // Single open columns and noise rows outside 1..endRow-1 keep the straight end.
                if (last - x + 1 < 2 || noiseRow < 1 || noiseRow >= endRow) continue;
                for (int c = x; c <= last; c++)
                {
                    float end = OpenNoisyEnd(f, f.CornerX(c), noiseRow, seed);
                    m.Snap[c] = noiseRow;
                    m.FrontZ[c] = end;
                    // Everything past the noisy row is cleared so no ground is left beyond the new
                    // end.
                    for (int r = noiseRow + 1; r <= nz; r++)
                    {
                        m.Corner[c, r] = float.NaN;
                        m.Deep[c, r] = false;
                    }
                    plan.Noisy[c] = true;
                    plan.End[c] = end;
                    plan.Row[c] = noiseRow;
                }
            }

            // Scree is planned after the noisy ends are set, since those change End and Row.
            PlanScree(f, m, plan);

            // A lip rises up to 3 m over the last 12 m before the edge.
            for (int x = 0; x <= nx; x++)
            {
                if (!plan.Lip[x] || plan.Row[x] < 0) continue;
                for (int r = 0; r <= plan.Row[x]; r++)
                {
                    float z = r == m.Snap[x] ? m.FrontZ[x] : f.CornerZ(r);
                    // u is 0 at 12 m before the end and 1 at the end, e.g. 6 m before gives 0.5
                    // and a smoothed rise.
                    float u = (z - (plan.End[x] - 12f)) / 12f;
                    if (u > 0f && !float.IsNaN(m.Corner[x, r]))
                        m.Corner[x, r] += 3f * FinalAscentSummitScree.Smooth(u);
                }
            }
            FillLoneColumns(f, m, plan);
            PlanFronts(f, m, plan);
            PlanLoneDives(f, m, plan);
        }

        // First cell row per column with own ground, from 24 m before the front line on
        // (and no further than 12 m past it unless joins are soft); -1 when there is none.
        private static int[] FrontCells(Field f)
        {
            // Sized per cell column (Nx), not per corner column, since it indexes Own.
            int[] front = new int[f.Nx];
            bool soft = SoftJoins(f);
            for (int x = 0; x < f.Nx; x++)
            {
                front[x] = -1;
                // Stops at the first row with own ground.
                for (int r = 0; r < f.Nz && front[x] < 0; r++)
                {
                    float z = f.Z(r);
                    if (z < f.Zf - 24f) continue;
                    if (!soft && z > f.Zf + 12f) continue;
                    if (!float.IsNaN(f.Own[x, r])) front[x] = r;
                }
            }
            return front;
        }

        private static Join JoinAt(Field f, int[] front, int x, uint seed)
        {
            Join join = JoinRaw(f, front, x, seed);
            // Soft heights replace only plain land joins; banks and empty columns keep their raw
            // values.
            if (join.Col >= 0 && !join.Bank && SoftJoins(f))
                join.Y = SoftHeights(f, front, seed)[x];
            return join;
        }

        private static bool SoftJoins(Field f)
        {
            return f.Style != null && f.Style.SoftJoin && f.Plot != null && FinalAscentSolo.FirstDome(f.Plot.Place);
        }

        // Join heights with steep steps between columns cut back to a slope, then smoothed;
        // cached on the field.
        private static float[] SoftHeights(Field f, int[] front, uint seed)
        {
            // The cache is filled on the first call only; later seeds do not rebuild it.
            if (f.Soft != null) return f.Soft;
            int count = f.Nx + 1;
            float[] raw = new float[count];
            bool[] joined = new bool[count];
            for (int x = 0; x < count; x++)
            {
                Join join = JoinRaw(f, front, x, seed);
                joined[x] = join.Col >= 0 && !join.Bank;
                // Columns without a join use the plan floor, so the neighbour cap has a value
                // everywhere.
                raw[x] = join.Col >= 0 ? join.Y : PlanFloor(f, x);
            }

            float[] capped = new float[count];
            for (int x = 0; x < count; x++)
            {
                // high runs from 0 at 12 m over the floor to 1 at 24 m, letting tall joins keep
                // steeper steps.
                float high = joined[x] ? FinalAscentSummitScree.Smooth((raw[x] - PlanFloor(f, x) - 12f) / 12f) : 0f;
                float step = Mathf.Lerp(1f, 3f, high);
                float y = raw[x];
                for (int other = 0; other < count; other++)
                    y = Mathf.Min(y, raw[other] + step * 4f * Mathf.Abs(x - other));
                capped[x] = y;
            }

            float[] soft = new float[count];
            for (int x = 0; x < count; x++)
            {
                float sum = 0f;
                float weights = 0f;
                for (int other = Mathf.Max(0, x - 2); other <= Mathf.Min(count - 1, x + 2); other++)
                {
                    // Weights 1,2,3,2,1 over five columns, cut short at the grid ends.
                    float weight = 3 - Mathf.Abs(x - other);
                    sum += weight * capped[other];
                    weights += weight;
                }
                // Smoothing may lower a join freely but raise it by at most 1.5 m over its raw
                // height.
                soft[x] = joined[x] ? Mathf.Min(sum / weights, raw[x] + 1.5f) : float.NaN;
            }
            f.Soft = soft;
            return soft;
        }

        private static float PlanFloor(Field f, int x)
        {
            float side = SideOf(f, f.CornerX(x));
            // The floor rises with the square of the side value, e.g. side 0.5 adds 4 m.
            return f.Floor + 16f * side * side;
        }

        private static float SoftRamp(Field f, int x, float y)
        {
            // Ramp length is 1.5 m per metre of rise, kept between 24 m and 48 m, e.g. 20 m of
            // rise gives 30 m.
            return Mathf.Clamp(Mathf.Abs(y - PlanFloor(f, x)) * 1.5f, 24f, 48f);
        }

        private static string SoftNote(Field f)
        {
            // The note is empty unless soft joins are on, so it can be appended to a log line
            // unconditionally.
            if (!SoftJoins(f)) return "";
            int[] front = FrontCells(f);
            int columns = 0;
            int far = 0;
            float ahead = 0f;
            float lowered = 0f;
            float rise = 0f;
            float ramp = 24f;
            for (int x = 0; x <= f.Nx; x++)
            {
                Join join = JoinAt(f, front, x, f.Plot.Seed);
                if (join.Col < 0 || join.Bank) continue;
                columns++;
                if (join.Far)
                {
                    far++;
                    ahead = Mathf.Max(ahead, join.Z - f.Zf);
                }
                lowered = Mathf.Max(lowered, join.Raw - join.Y);
                rise = Mathf.Max(rise, join.Y - PlanFloor(f, x));
                ramp = Mathf.Max(ramp, SoftRamp(f, x, join.Y));
            }
            return string.Format(", soft join on {0} columns ({1} past the window up to {2:F0} m ahead, fronts lowered up to {3:F1} m, rise up to {4:F1} m, ramp up to {5:F0} m)",
                columns, far, ahead, lowered, rise, ramp);
        }

        // Where and how high the plateau meets the own ground at one corner column: the drawn rim
        // when it is close, else the first own cell; a low join right at the water becomes a bank.
        private static Join JoinRaw(Field f, int[] front, int x, uint seed)
        {
            int left = x > 0 ? front[x - 1] : -1;
            int right = x < f.Nx ? front[x] : -1;
            // Picks the neighbouring cell column whose own ground starts nearer the front; on a
            // tie the higher one wins, and -1 means neither side has own ground.
            int col = left >= 0 && (right < 0 || left < right || left == right && f.Own[x - 1, left] >= f.Own[x, right])
                ? x - 1 : right >= 0 ? x : -1;
            bool has = col >= 0;
            // Own ground starting more than 12 m past the front line counts as far, and its height
            // is capped 6 m over the plan floor.
            bool far = has && f.Z(front[col]) > f.Zf + 12f;
            // A drawn rim is used only if it lies no more than 8 m before the first own cell.
            bool rim = !far && !float.IsNaN(f.EdgeZ[x]) && has && f.EdgeZ[x] >= f.Z(front[col]) - 8f;
            float z = rim ? f.EdgeZ[x] : has ? f.Z(front[col]) : float.PositiveInfinity;
            float y = rim ? f.EdgeY[x] + Lip : has ? f.Own[col, front[col]] - 0.4f : f.Floor;
            if (far) y = Mathf.Min(y, PlanFloor(f, x) + 6f);

            float cx = f.CornerX(x);
            float waterY = f.WaterTop + 0.6f;
            // A low join within 4 m of the water's sides and near its near edge becomes a bank at
            // the water top plus 0.6 m.
            bool bank = has && !float.IsNaN(f.WaterTop) && cx >= f.WaterLeft - 4f && cx <= f.WaterRight + 4f
                && y < waterY && z <= f.WaterNear + 2f + 6f;
            float slope = 0f;
            if (bank)
            {
                // The bank line is pushed back to between 2 m and 8 m past the near water edge, by
                // noise across x.
                z = Mathf.Max(z, f.WaterNear + 2f + 6f * FinalAscentSummitScree.Noise(cx / 22f, 0.5f, seed ^ 47692u));
                y = waterY;
                // Slope falls between 0.35 and 0.6 per metre.
                slope = 0.35f + (0.6f - 0.35f) * FinalAscentSummitScree.Noise(cx / 9f, 2.5f, seed ^ 47693u);
                rim = false;
            }
            return new Join { Col = col, Rim = rim, Bank = bank, Z = z, Y = y, Raw = y, Slope = slope, Far = far };
        }

        // Highest own height of the up to four cells around a corner; NaN when none.
        private static float OwnNear(float[,] own, int nx, int nz, int cx, int cz)
        {
            float best = float.NaN;
            // Corner (cx, cz) touches cells cx-1..cx and cz-1..cz; cells off the grid are skipped.
            for (int x = cx - 1; x <= cx; x++)
                for (int z = cz - 1; z <= cz; z++)
                {
                    if (x < 0 || z < 0 || x >= nx || z >= nz || float.IsNaN(own[x, z])) continue;
                    if (float.IsNaN(best) || own[x, z] > best) best = own[x, z];
                }
            return best;
        }

        // Lowest own height of the up to four cells around a corner; NaN when none.
        private static float OwnLow(float[,] own, int nx, int nz, int cx, int cz)
        {
            float best = float.NaN;
            for (int x = cx - 1; x <= cx; x++)
                for (int z = cz - 1; z <= cz; z++)
                {
                    if (x < 0 || z < 0 || x >= nx || z >= nz || float.IsNaN(own[x, z])) continue;
                    if (float.IsNaN(best) || own[x, z] < best) best = own[x, z];
                }
            return best;
        }

        private static bool FanIsMega
        {
            get { return FinalAscentSize.Special == FinalAscentSize.Mode.Mega; }
        }

        /// <summary>Wandering photographs keep their phase relative to their own startPos, so a
        /// shifted wreck moves that startPos as well (local-space ones move with their parent).
        /// Returns how many photographs were moved (0 when startPos cannot be read).</summary>
        private static int ShiftPhotographs(Transform wreck, Vector3 shift)
        {
            if (WobbleStartPos == null) return 0;
            int moved = 0;
            foreach (var w in wreck.GetComponentsInChildren<WobbleSpinBounce>(true))
            {
                if (w.useLocalSpace) continue;
                WobbleStartPos.SetValue(w, (Vector3)WobbleStartPos.GetValue(w) + shift);
                moved++;
            }
            return moved;
        }

        /// <summary>Reserves every normal, Mega and spare fan seat as a hard 3 m keep-out around the
        /// anchor, so no scenery is placed on a seat.</summary>
        private static void PlanFan(FinalAscentStartCamp.Field f)
        {
            // Fan count here is 16 in Mega mode, else FanNormal; PlaceSpawnPoints reads it back to
            // decide Mega.
            f.FanCount = FanIsMega ? 16 : FanNormal;
            Vector3 o = f.Anchor;
            // All three seat sets are reserved, spares included, since any of them may end up
            // used.
            foreach (var group in new[] { FanNormalSpots, FanMegaSpots, FanSpareSpots })
                foreach (var s in group)
                    f.KeepOut.Add(new FinalAscentStartCamp.Spot
                        { X = o.x + s.x, Z = o.z + s.y, R = 3f, Rock = false, Hard = true });
        }

        // Fan seats as offsets from the anchor: every seat that passes the check, then spares to
        // fill up what was rejected. The tally records rejections, refills and the closest gap.
        private static List<Vector2> FanSpots(bool mega, System.Func<float, float, bool> ground, FanTally tally)
        {
            Vector2[] seats = mega ? FanMegaSpots : FanNormalSpots;
            // Normal seats must keep 4 m from each other.
            float gap = mega ? FanGapMega : 4.0f;
            var fan = new List<Vector2>(seats.Length);
            foreach (var s in seats)
            {
                int block = FanBlock(s.x, s.y, ground);
                if (block < 0) fan.Add(s);
                else { tally.Rejected++; tally.Why[block]++; }
            }
            // A rejected seat is refilled from the spare ring by the same check (each chosen
            // spare then keeps the fan gap from everything already in play).
            foreach (var s in FanSpareSpots)
            {
                // Spares only fill up to the seat count of the chosen set.
                if (fan.Count >= seats.Length) break;
                if (FanBlock(s.x, s.y, ground) >= 0) continue;
                if (FanCrowded(fan, s, gap)) continue;
                fan.Add(s);
                tally.Refilled++;
            }
            float g2 = float.MaxValue;
            for (int a = 0; a < fan.Count; a++)
                for (int b = a + 1; b < fan.Count; b++)
                {
                    float dx = fan[a].x - fan[b].x, dz = fan[a].y - fan[b].y;
                    g2 = Mathf.Min(g2, dx * dx + dz * dz);
                }
            // With fewer than two seats the gap is logged as 0.
            tally.Gap = g2 < float.MaxValue ? Mathf.Sqrt(g2) : 0f;
            return fan;
        }

        // -1 when the seat is free; else the kind of the keep-out box within 3 m, or 3 when the
        // ground check fails. Reason codes match Why's order.
        private static int FanBlock(float x, float z, System.Func<float, float, bool> ground)
        {
            for (int i = 0; i < FanKeep.Length; i++)
            {
                var k = FanKeep[i];
                // Distance from the point to the box given as (minX, minZ, maxX, maxZ); zero
                // inside it.
                float dx = Mathf.Max(Mathf.Max(k.x - x, 0), x - k.z);
                float dz = Mathf.Max(Mathf.Max(k.y - z, 0), z - k.w);
                if (dx * dx + dz * dz < 9f) return FanKeepKind[i];
            }
            // Without a ground check every seat outside the boxes passes.
            return ground == null || ground(x, z) ? -1 : 3;
        }

        private static bool FanCrowded(List<Vector2> spots, Vector2 at, float gap)
        {
            foreach (var s in spots)
            {
                float dx = s.x - at.x, dz = s.y - at.y;
                if (dx * dx + dz * dz < gap * gap) return true;
            }
            return false;
        }

        private static int PlaceSpawnPoints(FinalAscentStartCamp.Field f, Vector3 shift, uint seed, Transform fallback, FinalAscentStartCamp.StartPrint print)
        {
            _lookSet = false;
            Vector3 anchor = f.Anchor;
            // A fan count set by PlanFan decides Mega; otherwise the live mode does.
            bool mega = f.FanCount > 0 ? f.FanCount == 16 : FanIsMega;

            // 1. The vanilla four first: they move with the shift and sit on the new ground.
            Transform group; var vanilla = VanillaSpawns(f.SpawnGroup, out group);
            // Every spawn point other than the kept vanilla ones is destroyed before the fan is
            // built.
            int foreign = DropForeign(vanilla);
            Plugin.Log.LogInfo(Tag + " Spawn group: '" + (group != null ? SpawnPathOf(group) : "none")
                + "' (" + vanilla.Count + " vanilla), " + foreign + " foreign points removed.");

            var vanillaSeats = new List<KeyValuePair<int, Vector3>>();
            foreach (var sp in vanilla)
            {
                Vector3 at = sp.transform.position + shift;
                // Each seat sits 0.6 m above the ground, the same lift the fan seats use.
                sp.transform.position = new Vector3(at.x, SpawnGround(f, seed, at.x, at.z) + 0.6f, at.z);
                vanillaSeats.Add(new KeyValuePair<int, Vector3>(sp.index, sp.transform.position));
            }
            if (vanilla.Count < 4)
                Plugin.Log.LogWarning(Tag + " Start spot: only " + vanilla.Count + " of 4 vanilla spawn points found.");

            // 2. The fan.
            var tally = new FinalAscentStartCamp.FanTally();
            var plot = f.Plot;
            List<Vector2> fanSpots = FanSpots(mega, delegate(float dx, float dz)
            {
                // Without a plot mesh every seat counts as laid.
                return plot == null || plot.M == null || plot.Laid(anchor.x + dx, anchor.z + dz);
            }, tally);
            // Fan seats go into the vanilla group when there is one, else into the fallback.
            Transform fanGroup = group != null ? group : fallback;
            for (int i = 0; i < fanSpots.Count; i++)
            {
                float dx = fanSpots[i].x, dz = fanSpots[i].y;
                float x = anchor.x + dx;
                float z = anchor.z + dz;
                int index = vanilla.Count + 1 + i;            // contiguous, right after the vanilla points
                var sp = MakeSpawn(fanGroup, index, new Vector3(x, SpawnGround(f, seed, x, z) + 0.6f, z));
                vanillaSeats.Add(new KeyValuePair<int, Vector3>(index, sp.transform.position));
            }

            // 3. Every seat goes into the start print.
            FoldSpawns(print, vanillaSeats);

            // 4. The report line, and a warning when the fan could not fill all of its seats.
            int seats_ = mega ? 16 : FanNormal;
            int total = vanilla.Count + fanSpots.Count;
            string short_ = fanSpots.Count == seats_ ? fanSpots.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : fanSpots.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of " + seats_.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string via = tally.Rejected > 0 || tally.Refilled > 0
                ? ", " + tally.Refilled + " refilled from the spare arc (" + tally.Reasons() + ")" : "";
            string ok = total + " points numbered 1.." + total + ", title at anchor +24.";
            Plugin.Log.LogInfo((mega
                ? Tag + " Spawn fan: Mega (APOSB) - " + short_ + " extras (spacing " + tally.Gap.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m)" + via + ", " + ok
                : Tag + " Spawn fan: " + short_ + " extras on arcs 12/16/20 m (+1 at 8 m)" + via
                  + ", spacing " + tally.Gap.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m, " + ok));
            if (fanSpots.Count < seats_)
                Plugin.Log.LogWarning(Tag + " Spawn fan: only " + fanSpots.Count + " of " + seats_ + " extras found room - seats beyond " + total + " share points.");

            // Entry look: the path's midline at the front line, at floor height.
            float pathX = PathX(f, f.Zf);
            // Set last, so _lookSet is true only after a full placement.
            _look = new Vector3(pathX, f.Floor, f.Zf);
            _lookSet = true;
            return total;
        }

        // The plot's own mesh when there is one; otherwise the shaped surface.
        private static float SpawnGround(FinalAscentStartCamp.Field f, uint seed, float x, float z)
        {
            var plot = f.Plot;
            if (plot == null || plot.M == null) return FinalAscentStartCamp.Surface(f, x, z, seed);
            var n = default(Vector3);
            return plot.MeshHeight(x, z, out n);
        }

        // Vanilla usually lives under a plain SpawnPoints group, but the hint may not hold it.
        // The fallback group is the SpawnPoints group with indices 1..4 nearest to the bed point.
        private static List<SpawnPoint> VanillaSpawns(Transform hint, out Transform group)
        {
            // A hint is kept only if it holds a point indexed 1..4.
            group = hint != null && HoldsVanilla(hint) ? hint : NearestGroup();
            var list = new List<SpawnPoint>();
            if (group == null) return list;
            foreach (var sp in group.GetComponentsInChildren<SpawnPoint>(false))
                if (sp.index >= 1 && sp.index <= 4) list.Add(sp);
            list.Sort(delegate(SpawnPoint a, SpawnPoint b)
            {
                return a.index != b.index ? a.index.CompareTo(b.index)
                    : string.CompareOrdinal(a.name, b.name);
            });
            // Renumbered 1..n after sorting, so duplicate indices become distinct and the fan can
            // follow at n+1.
            for (int i = 0; i < list.Count; i++) list[i].index = i + 1; // contiguous, tied indices fixed
            return list;
        }

        private static bool HoldsVanilla(Transform group)
        {
            foreach (var sp in group.GetComponentsInChildren<SpawnPoint>(false))
                if (sp.index >= 1 && sp.index <= 4) return true;
            return false;
        }

        private static Transform NearestGroup()
        {
            Transform best = null;
            float bestD = float.MaxValue;
            foreach (var sp in SpawnPoint.allSpawnPoints)
            {
                if (sp == null || sp.index < 1 || sp.index > 4 || sp.transform.parent == null) continue;
                if (FinalAscentNames.Plain(sp.transform.parent.name) != SpawnGroupName) continue;
                var p = sp.transform.position;
                var bed = Bed;
                float d = (p.x - bed.x) * (p.x - bed.x) + (p.z - bed.z) * (p.z - bed.z);
                if (d < bestD) { bestD = d; best = sp.transform.parent; }
            }
            return best;
        }

        // Indices are not unique, so foreign points are selected by object identity: a kept
        // point is never removed because another one shares its index.
        private static int DropForeign(List<SpawnPoint> keep)
        {
            int n = 0;
            // Iterates over a copy because DestroyImmediate changes the live list.
            foreach (var sp in new List<SpawnPoint>(SpawnPoint.allSpawnPoints))
            {
                if (sp == null || keep.Contains(sp)) continue;
                Plugin.Log.LogInfo(Tag + " Spawn point '" + SpawnPathOf(sp.transform) + "' (index " + sp.index + ") removed - not in the start group.");
                UnityEngine.Object.DestroyImmediate(sp);
                n++;
            }
            return n;
        }

        private static GameObject MakeSpawn(Transform parent, int index, Vector3 at)
        {
            // A fresh FA_ name, never the vanilla object name, so a later cleanup can find exactly
            // what it made.
            var go = new GameObject("FA_SpawnPoint (" + index + ")");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(at, Quaternion.identity);
            var sp = go.AddComponent<SpawnPoint>();
            sp.index = index;
            // New fan seats start passed out.
            sp.startPassedOut = true;
            Extras.Add(go);
            return go;
        }

        private static string SpawnPathOf(Transform at)
        {
            string path = at.name;
            for (var p = at.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        private static void FoldSpawns(StartPrint print, List<KeyValuePair<int, Vector3>> points)
        {
            points.Sort(delegate(KeyValuePair<int, Vector3> a, KeyValuePair<int, Vector3> b)
            {
                // Sorted by index, then x, then z, so the print does not depend on list order.
                return a.Key != b.Key ? a.Key.CompareTo(b.Key) : a.Value.x != b.Value.x ? a.Value.x.CompareTo(b.Value.x) : a.Value.z.CompareTo(b.Value.z);
            });
            foreach (var sp in points)
            {
                print.Add('s', sp.Key);
                print.At('s', sp.Value.x);
                print.At('s', sp.Value.y);
                print.At('s', sp.Value.z);
            }
            // The title z is appended after all seats.
            print.At('s', FinalAscentStartCamp.TitleZ);
        }

        // Shore start only: the plateau fan does not apply, so the fan is laid around the bed
        // point on the live beach terrain.
        private static void ShoreFan()
        {
            bool mega = FanIsMega;
            Plugin.Log.LogInfo(Tag + " Spawn fan (Shore start): Mega " + (mega ? "on" : "off") + " from APOSB.");
            Transform group; var vanilla = VanillaSpawns(_spawnGroup, out group);
            // Without a group or any vanilla point nothing is removed or added.
            if (group == null || vanilla.Count == 0)
            {
                Plugin.Log.LogWarning(Tag + " Spawn fan (Shore start): no vanilla spawn group found - vanilla spawn stays.");
                return;
            }
            int foreign = DropForeign(vanilla);
            Plugin.Log.LogInfo(Tag + " Spawn group: '" + SpawnPathOf(group) + "' (" + vanilla.Count + " vanilla), " + foreign + " foreign points removed.");
            var tally = new FinalAscentStartCamp.FanTally();
            Vector3 bed = Bed;
            var fan = FanSpots(mega, delegate(float dx, float dz)
            {
                float gy; return BeachGround(bed.x + dx, bed.z + dz, out gy);
            }, tally);
            for (int i = 0; i < fan.Count; i++)
            {
                float x = bed.x + fan[i].x, z = bed.z + fan[i].y, gy;
                BeachGround(x, z, out gy);
                MakeSpawn(group, vanilla.Count + 1 + i, new Vector3(x, gy + 0.6f, z));
            }
            int total = vanilla.Count + fan.Count;
            Plugin.Log.LogInfo(Tag + " Spawn fan (Shore start): " + vanilla.Count + " vanilla + " + fan.Count + " extras, numbered 1.." + total + ".");
            Plugin.Log.LogInfo(Tag + " Spawn fan: " + tally.Refilled + " refilled from the spare arc (" + tally.Reasons()
                + "), spacing " + tally.Gap.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " m.");
            int seats = mega ? 16 : FinalAscentStartCamp.FanNormal;
            if (fan.Count < seats) Plugin.Log.LogWarning(Tag + " Spawn fan (Shore start): only " + fan.Count + " of " + seats + " extras found room.");
        }

        // Ground reader for the shore fan: true when a walkable terrain hit lies near the bed's
        // tilt and no map geometry sits on top of it.
        private static bool BeachGround(float x, float z, out float y)
        {
            // Seed from the bed's tilt, then take the top-facing hit closest to it (within 6 m).
            Vector3 bed = Bed;
            // Expected height from the bed's plane; the ray starts 30 m above it and runs 60 m
            // down.
            float seed = bed.y + BedSlopeX * (x - bed.x) + BedSlopeZ * (z - bed.z);
            int n = Physics.RaycastNonAlloc(new Vector3(x, seed + 30f, z), Vector3.down, Hits, 60f, 1 << TerrainLayer, QueryTriggerInteraction.Ignore);
            y = seed; bool hit = false; float best = 6f;
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                float d = Mathf.Abs(h.point.y - seed);
                // Only hits within 6 m of the expected height and facing mostly up (normal y at
                // least 0.7) count.
                if (d > best || h.normal.y < 0.7f) continue;
                best = d; y = h.point.y; hit = true;
            }
            // No hit leaves y at the expected height and returns false.
            return hit && !Physics.CheckSphere(new Vector3(x, y + StoneRMax, z), 0.6f, 1 << MapLayer, QueryTriggerInteraction.Ignore);
        }
    }
}
