/*
 * Works out the start camp's terrain and its water, and sets the local player's first look
 * direction at the temple spawn. Surface builds the ground height at a point by adding many shaped
 * layers. It then passes that height through pond bowls, landmark pads and a gloom floor. MoundsOf
 * and PlanPond pick seeded spots. Each candidate is tested against keep-out circles and against
 * spots already taken, and each pond it places adds a keep-out circle of its own. Once the Form
 * grid is laid, Ground, PondMesh and WaterBankColumn read its corner heights. The shared _water
 * plan only shapes terrain for the field it was built for.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Runs only for the local player's own character at a temple spawn while both modes are
        /// active. It logs the seat and spawn point, then turns the character's view toward a
        /// target, unless the stage is past the first or the player joined late.
        /// </summary>
        internal static void FaceTheWay(CharacterSpawner.SpawnFlavor flavor, Character me)
        {
            if (!FinalAscent.Active || !Active || flavor != CharacterSpawner.SpawnFlavor.Temple || me == null || me.data == null ||
                me.photonView == null || !me.photonView.IsMine)
                return;
            Transform spot = me.data.spawnPoint;
            SpawnPoint point = spot != null ? spot.GetComponent<SpawnPoint>() : null;
            // This log comes before the stage and late-join test, so every qualifying temple spawn
            // is recorded, even ones that keep their default look.
            Plugin.Log.LogInfo($"{Tag} Spawn seat {Peak.Network.NetCode.Session.SeatNumber} -> point {(point != null ? point.index : -1)} " +
                               $"of {SpawnPoint.allSpawnPoints.Count}.");
            if (FinalAscentRoom.Stage > 0 || FinalAscentRoom.JoinedLate) return;
            Vector3 target;
            // Nadir starts aim at the hero text trigger. Other starts use a stored _look, but only
            // once _lookSet is true. With neither, the look is left alone.
            if (NadirStart)
            {
                if (!NadirLook(out target)) return;
            }
            else if (_lookSet)
            {
                target = _look;
            }
            else
            {
                return;
            }
            // Without a spawn transform the character's own position stands in as the origin.
            Vector3 position = spot != null ? spot.position : me.transform.position;
            float dx = target.x - position.x;
            float dz = target.z - position.z;
            // A target less than 1 unit away on the horizontal plane gives no useful heading, so
            // the look is left unchanged.
            if (dx * dx + dz * dz < 1f) return;
            // Atan2(dx, dz) measures yaw from +z toward +x. A target at dx 10, dz 0 gives 90
            // degrees, and one at dx 0, dz 10 gives 0.
            float yaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
            me.data.lookValues = new Vector2(yaw, -3f);
            Plugin.Log.LogInfo(System.FormattableString.Invariant(
                $"{Tag} Spawn look: yaw {yaw:F1} deg toward (x {target.x:F0}, z {target.z:F0}), pitch {-3f:F0}."));
        }

        /// <summary>
        /// Nadir's look target: the first hero text trigger found under its start root.
        /// </summary>
        private static bool NadirLook(out Vector3 target)
        {
            // The out value must be set on every return path, including the false ones.
            target = default;
            GameObject first = FinalAscentNadirBlock.StartRoot;
            // Passing true includes inactive children. A missing start root yields an empty array,
            // so the method returns false.
            Peak.ForceHeroTextTrigger[] triggers = first != null
                ? first.GetComponentsInChildren<Peak.ForceHeroTextTrigger>(true) : new Peak.ForceHeroTextTrigger[0];
            if (triggers.Length == 0) return false;
            // Takes the first trigger in hierarchy order and adds its centerOffset.
            target = triggers[0].transform.position + triggers[0].centerOffset;
            return true;
        }

        private static float Surface(Field f, float x, float z, uint seed)
        {
            Vector3 anchor = f.Anchor;
            float dx = x - anchor.x, dz = z - anchor.z;
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            // The tilt ramp's argument runs from 0 at 18 units from the anchor to 1 at 30 units,
            // so the bed slope applies mostly near the anchor.
            float near = 1f - FinalAscentSummitScree.Smooth((r - 18f) / 12f);
            float tilt = near * (BedSlopeX * dx + BedSlopeZ * dz);
            // The noise value n is mapped to 2n − 1 and scaled by 0.6, and the wave only comes in
            // past roughly 22 units from the anchor.
            float wave = 0.6f * (2f * FinalAscentSummitScree.Noise(x / 10f, z / 10f, seed) - 1f) *
                         FinalAscentSummitScree.Smooth((r - 22f) / 10f);
            // This factor fades hills out around the front. Its argument is 0 at z = Zf − 44 − Run
            // and 1 twenty units further on.
            float landmark = 1f - FinalAscentSummitScree.Smooth((z - (f.Zf - 24f - f.Run - 20f)) / 20f);
            float side = SideOf(f, x);
            float back = BackFade(f, z);
            StartRelief motion = f.Relief;
            // XOR-ing the seed with different constants gives the broad hills and the rough layer
            // separate noise. Both are muted near the anchor, toward the front, and in the back
            // fade.
            float hills = (motion.Hill * (2f * FinalAscentSummitScree.Noise(x / 36f, z / 36f, seed ^ 16657u) - 1f) +
                           motion.Rough * (2f * FinalAscentSummitScree.Noise(x / RoughScale, z / RoughScale, seed ^ 11015u) - 1f)) *
                          FinalAscentSummitScree.Smooth((r - 34f) / 20f) * landmark * (1f - FinalAscentSummitScree.Smooth(back));
            // The rise ramps over Run units of z, with its argument 0 at Zf − 24 − Run. A zero Run
            // skips it, which also avoids dividing by zero.
            float rise = f.Run > 0f
                ? f.Lift * (1f - FinalAscentSummitScree.Smooth((z - (f.Zf - 24f - f.Run)) / f.Run))
                : 0f;
            // Mounds are scaled down by whichever is stronger, the side fade or the back fade, so
            // none sit against the walls or the back edge.
            float mounds = MoundAt(f, x, z) * (1f - Mathf.Max(side, back));
            // side squared adds up to 16 units toward the walls. The cabin weight lowers cabin
            // footprints by up to 0.3.
            float h = f.Floor + rise + tilt + wave + hills + mounds + 16f * side * side + CrestAt(f, x, z) -
                      0.3f * Cabin(dx, dz) + StyleTerrain(f, x, z) + Trough(f, x, z);
            // The order matters. Ponds and pads act on the summed height, and the gloom floor
            // comes last so nothing they carve ends up below it.
            ReliefWater(f, x, z, ref h);
            ReliefLandmarks(f, x, z, ref h);
            return GloomFloor(f, h);
        }

        /// <summary>Eases terrain below the gloom line up onto a floor just above it.</summary>
        private static float GloomFloor(Field f, float h)
        {
            // A NaN gloom line means this field has no floor to keep.
            if (float.IsNaN(f.GloomLine)) return h;
            float floor = f.GloomLine + 0.6f;
            float ceiling = floor + 1.2f;
            if (h >= ceiling) return h;
            // The curve meets h at the ceiling and approaches the floor from above as h sinks.
            // With a gloom line at 0, the floor is 0.6 and the ceiling 1.8: h 0.6 gives 1.2, and h
            // −10.2 gives about 0.71.
            return floor + 1.2f / (1f + (ceiling - h) / 1.2f);
        }

        /// <summary>Places a pond's bowl into terrain already finished by bulldoze.</summary>
        private static void ReliefWater(Field f, float x, float z, ref float h)
        {
            WaterPlan plan = _water;
            // The plan only shapes the field it was made for, so other fields pass through
            // untouched.
            if (plan == null || plan.Ponds.Count == 0 || plan.Of != f) return;
            for (int i = 0; i < plan.Ponds.Count; i++)
            {
                WaterPond p = plan.Ponds[i];
                float rdx = x - p.X, rdz = z - p.Z;
                float er2 = rdx * rdx + rdz * rdz;
                // Points at or beyond Reach (1.5 times the shelf) are skipped.
                if (er2 >= p.Reach * p.Reach) continue;
                float r = Mathf.Sqrt(er2);
                // The ground is pulled toward the pond's flat Top inside the shelf, and the blend
                // eases over half a shelf width beyond it. The pit is then cut below that.
                float ground = h + (p.Top - h) * (1f - FinalAscentSummitScree.Smooth((r - p.Shelf) / (p.Shelf * 0.5f)));
                h = ground - PondPit(p, r);
            }
        }

        /// <summary>Places every hand-made landmark pad against the finished land.</summary>
        private static void ReliefLandmarks(Field f, float x, float z, ref float h)
        {
            // Pads only apply to the field stored in _markField after its mounds exist, and never
            // while _markPadBusy is set.
            if (MarkPads.Count == 0 || _markPadBusy || f != _markField || f.Mounds == null) return;
            for (int i = 0; i < MarkPads.Count; i++)
            {
                MarkPad p = MarkPads[i];
                float dx = x - p.X, dz = z - p.Z;
                // The reach covers whichever is wider, the flattened pad with its rim or the cut.
                float reach = Mathf.Max(p.Flat + p.Rim, p.CutRadius);
                float er2 = dx * dx + dz * dz;
                if (er2 >= reach * reach) continue;
                float d = Mathf.Sqrt(er2);
                if (p.Flat > 0f)
                {
                    float level = MarkPadLevel(f, p);
                    // A NaN level skips the flattening, but the cut below still applies.
                    if (!float.IsNaN(level))
                        h += (level - h) * (1f - FinalAscentSummitScree.Smooth((d - p.Flat) / p.Rim));
                }
                if (p.CutRadius > 0f && p.CutDepth > 0f)
                {
                    // The full cut depth holds inside 60% of the cut radius and eases out to the
                    // radius. A radius of 10 cuts fully to 6 and eases over the last 4.
                    float inner = 0.6f * p.CutRadius;
                    h -= p.CutDepth * (1f - FinalAscentSummitScree.Smooth((d - inner) / (p.CutRadius - inner)));
                }
            }
        }

        /// <summary>Style drapes a granted field's own relief after every shared shape.</summary>
        private static float StyleTerrain(Field f, float x, float z)
        {
            if (f.Style == null || f.Plot == null) return 0f;
            float drape = f.Style.Terrain(f.Plot, x, z);
            // A NaN or infinite drape from the style counts as no drape.
            return float.IsNaN(drape) || float.IsInfinity(drape) ? 0f : drape;
        }

        /// <summary>
        /// Offsets are taken from the anchor. Each Cabins entry's y is its z offset. The strongest
        /// footprint weight wins rather than the weights adding up.
        /// </summary>
        private static float Cabin(float dx, float dz)
        {
            float c = 0f;
            for (int i = 0; i < Cabins.Length; i++)
            {
                float ex = dx - Cabins[i].x, ez = dz - Cabins[i].y;
                float r = Mathf.Sqrt(ex * ex + ez * ez);
                // The weight's ramp starts at the cabin's radius and runs 3 units outward.
                c = Mathf.Max(c, 1f - FinalAscentSummitScree.Smooth((r - CabinRadius[i]) / 3f));
            }
            return c;
        }

        /// <summary>
        /// Each mound is packed as (x, z, radius, height). Overlapping mounds take the taller
        /// contribution instead of stacking.
        /// </summary>
        private static float MoundAt(Field f, float x, float z)
        {
            float u = 0f;
            if (f.Mounds == null) return u;
            for (int i = 0; i < f.Mounds.Length; i++)
            {
                Vector4 m = f.Mounds[i];
                float dx = x - m.x, dz = z - m.y;
                float er2 = dx * dx + dz * dz;
                if (er2 >= m.z * m.z) continue;
                u = Mathf.Max(u, m.w * (1f - FinalAscentSummitScree.Smooth(Mathf.Sqrt(er2) / m.z)));
            }
            return u;
        }

        /// <summary>
        /// Rejection sampling: up to 12 tries for each wanted mound, stopping once enough are made.
        /// Every try derives its own seed from k, so a given seed always gives the same mounds.
        /// </summary>
        private static Vector4[] MoundsOf(Field f, uint seed)
        {
            Vector3 anchor = f.Anchor;
            // Mounds must end 4 units before the point where the front rise begins.
            float z1 = f.Zf - 24f - f.Run - 4f;
            var made = new List<Vector4>();
            StartRelief motion = f.Relief;
            for (int k = 0; k < motion.Mounds * 12 && made.Count < motion.Mounds; k++)
            {
                uint s = FinalAscentSummitScree.Mix(seed, 16560u, (uint)k);
                float u = FinalAscentSummitScree.Roll(s, 2);
                // squared roll: most mounds small, a few large
                float r = 14f + (motion.MoundMax - 14f) * u * u;
                float mx = f.X0 + FinalAscentSummitScree.Roll(s, 0) * (f.Right - f.X0);
                float mz = f.Z0 + FinalAscentSummitScree.Roll(s, 1) * (z1 - f.Z0);
                float dx = mx - anchor.x, dz = mz - anchor.z;
                // Candidates are rejected in turn if they cross z1, sit within 36 units plus their
                // radius of the anchor, crowd the path, or hit a keep-out spot.
                if (mz + r > z1) continue;
                if (dx * dx + dz * dz < (36f + r) * (36f + r)) continue;
                // Only mounds whose far edge reaches past 10 units before the anchor's z are
                // checked against the path gap.
                if (mz + r > anchor.z - 10f && PathGap(f, mx, mz - r, mz + r) < 12f + r) continue;
                if (MoundPlanned(f, mx, mz, r)) continue;
                bool fits = true;
                foreach (Vector4 m in made)
                {
                    // Neighbouring mounds may overlap up to 30% of their summed radii.
                    float cx = m.x - mx, cz = m.y - mz, gap = 0.7f * (m.z + r);
                    fits &= cx * cx + cz * cz >= gap * gap;
                }
                if (!fits) continue;
                float rise = motion.RiseMin + (motion.RiseMax - motion.RiseMin) * FinalAscentSummitScree.Roll(s, 3);
                // The height scales with the radius, so larger mounds are also taller.
                made.Add(new Vector4(mx, mz, r, r * rise));
            }
            return made.ToArray();
        }

        /// <summary>
        /// True when a circle of radius r at (x, z) overlaps any keep-out spot on the field.
        /// </summary>
        private static bool MoundPlanned(Field f, float x, float z, float r)
        {
            foreach (Spot k in f.KeepOut)
            {
                float dx = k.X - x, dz = k.Z - z, reach = k.R + r;
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        private static float SideOf(Field f, float x)
        {
            // 0 inside walls inset by 28 units, rising past those lines at a rate set by MarkDxMax
            // and clamped to 1.
            float left = (f.WallL + 28f - x) / MarkDxMax;
            float right = (x - (f.WallR - 28f)) / MarkDxMax;
            return Clamp01(Mathf.Max(left, right));
        }

        private static float BackFade(Field f, float z)
        {
            // 1 at the back edge Z0, falling to 0 at Z0 + 40.
            return Clamp01((f.Z0 + 40f - z) / 40f);
        }

        private static float BackOf(Field f, float z)
        {
            float d = z - f.Z0;
            // 0 within 8 units of Z0. It then jumps to 1 at d = 8 and falls to 0 at d = 36.
            return d < 8f ? 0f : Clamp01((36f - d) / 28f);
        }

        /// <summary>
        /// Bilinear interpolation over 4-unit cells of the laid corner grid. Corner is indexed up
        /// to Nx and Nz, so it holds one more row and column than there are cells.
        /// </summary>
        private static float Ground(Field f, Form m, float px, float pz, uint seed)
        {
            float u = (px - f.X0) / 4f, v = (pz - f.Z0) / 4f;
            int x = Mathf.Clamp(Mathf.FloorToInt(u), 0, f.Nx - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt(v), 0, f.Nz - 1);
            // Cell indices are clamped, so points outside the grid read the edge cell and its
            // fractions stay within 0 to 1.
            float dx = Clamp01(u - x), dz = Clamp01(v - z);
            float a = m.Corner[x, z], b = m.Corner[x + 1, z], c = m.Corner[x, z + 1], d = m.Corner[x + 1, z + 1];
            // When any corner is NaN, the valid corners are averaged. If all four are NaN, the
            // height falls back to the unbaked Surface.
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d))
            {
                float sum = 0f; int n = 0;
                foreach (float y in new[] { a, b, c, d })
                    if (!float.IsNaN(y)) { sum += y; n++; }
                return n > 0 ? sum / n : Surface(f, px, pz, seed);
            }
            float near = a + (b - a) * dx;
            float far = c + (d - c) * dx;
            return near + (far - near) * dz;
        }

        /// <summary>The lowest ground at (px, pz) and at the four points r away from it.</summary>
        private static float Lowest(Field f, Form m, float px, float pz, float r, uint seed)
        {
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Ground(f, m, px, pz, seed),
                Ground(f, m, px - r, pz, seed)),
                Ground(f, m, px + r, pz, seed)),
                Ground(f, m, px, pz - r, seed)),
                Ground(f, m, px, pz + r, seed));
        }

        /// <summary>Rise across the four vertices of one column: the grid's own slope.</summary>
        private static float Steep(Form m, int x, int z)
        {
            float a = m.Corner[x, z], b = m.Corner[x + 1, z], c = m.Corner[x, z + 1], d = m.Corner[x + 1, z + 1];
            // Dividing by the 4-unit cell width gives rise per unit. Corners 1, 2, 3 and 5 give (5
            // − 1) / 4 = 1.
            return (Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, d)) - Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d))) / 4f;
        }

        // Ponds fill the free interior of their designated plot.
        private static void PlanPond(Field f, PlateauPlot plot, WaterPlan plan, StartPond def, uint salt, int index, uint seed)
        {
            // The radius is rolled between RMin and RMax, and the shelf adds 5 units around it.
            // The first of up to 40 candidates that fits is taken. If none fits, no pond is
            // planned.
            float r = def.RMin + (def.RMax - def.RMin) * plot.Roll(salt, 1 + index * 64, 0);
            float shelf = r + 5f;
            // The usable width keeps 30 units plus the shelf from each wall. The usable depth runs
            // from Z0 + 38 + shelf to Zf − Run − 28 − shelf.
            float innerW = f.WallR - f.WallL - 2f * (30f + shelf);
            float innerZ = f.Zf - f.Run - 28f - f.Z0 - 38f - 2f * shelf;
            // Only the first pond of a definition with Near set spends its first 20 tries beside
            // the anchor, at the reach distance plus up to 40 units to either side.
            bool reach = def.Near > 0f && index == 0;
            for (int c = 0; c < 40 && innerW > 0 && innerZ > 0; c++)
            {
                float x = f.WallL + 30f + shelf + innerW * plot.Roll(salt, 1 + index * 64 + c, 1);
                float z = f.Z0 + 38f + shelf + innerZ * plot.Roll(salt, 1 + index * 64 + c, 2);
                if (reach && c < 20)
                {
                    float side = plot.Roll(salt, 1 + index * 64 + c, 3) < 0.5f ? -1f : 1f;
                    x = f.Anchor.x + side * (PondReach(def, shelf) + 40f * plot.Roll(salt, 1 + index * 64 + c, 4));
                    if (x < f.WallL + 30f + shelf || x > f.WallR - 30f - shelf) continue;
                }
                if (!PondFits(f, plan, def, x, z, shelf)) continue;
                float ground = Surface(f, x, z, seed);
                // Ice sits 0.1 to 1 below ground with no extra drop. Water sits 0.4 below with a
                // drop of 0.2 to 1.2. Note that WaterPond.Drop receives the level offset and Depth
                // the drop.
                float level = def.Ice ? Mathf.Clamp(def.Depth, 0.1f, 1f) : 0.4f;
                float drop = def.Ice ? 0f : Mathf.Clamp(def.Depth, 0.2f, 1.2f);
                // A basin whose floor would sink below the gloom floor is tried elsewhere.
                if (!float.IsNaN(f.GloomLine) && ground - level - drop < f.GloomLine + 0.6f + 1.2f) continue;
                plan.Ponds.Add(new WaterPond { Index = index, X = x, Z = z, R = r, Shelf = shelf, Reach = shelf * 1.5f,
                    Top = ground, Level = ground - level, Depth = drop, Drop = level, Ice = def.Ice, Def = def });
                // A hard keep-out spot of shelf radius makes later mounds and ponds avoid this
                // basin.
                f.KeepOut.Add(new Spot { X = x, Z = z, R = shelf, Rock = false, Hard = true });
                return;
            }
        }

        /// <summary>How far a reaching pond's water may reach from the hull.</summary>
        private static float PondReach(StartPond def, float shelf)
        {
            // With Near unset and a shelf of 15, the water keeps 28 + 15 + 4 = 47 units from the
            // anchor.
            return (def.Near > 0f ? def.Near : 28f) + shelf + 4f;
        }

        /// <summary>True when a pond clears clutter, the plane and every granted half's share.</summary>
        private static bool PondFits(Field f, WaterPlan plan, StartPond def, float x, float z, float shelf)
        {
            // Tests run in turn: distance from the anchor, path gap, hull gaps, other ponds,
            // keep-out spots, then the field's own water plane and any extra planes.
            Vector3 anchor = f.Anchor;
            float hdx = x - anchor.x, hdz = z - anchor.z;
            float far = PondReach(def, shelf);
            if (hdx * hdx + hdz * hdz < far * far) return false;
            // the water may run to the hull edge, never onto the lane
            if (PondLaneGap(f, x, z - shelf, z + shelf) < 12f + shelf) return false;
            if (def.Near > 0f && PondHull(f, x, z) < shelf * 1.5f) return false;
            if (def.HullGap > 0f && PondHull(f, x, z) < shelf + def.HullGap) return false;
            foreach (WaterPond o in plan.Ponds)
            {
                // Pond shelves keep at least 6 units apart.
                float gap = o.Shelf + shelf + 6f;
                if ((o.X - x) * (o.X - x) + (o.Z - z) * (o.Z - z) < gap * gap) return false;
            }
            foreach (Spot spot in f.KeepOut)
            {
                float gap = spot.R + shelf;
                if ((spot.X - x) * (spot.X - x) + (spot.Z - z) * (spot.Z - z) < gap * gap) return false;
            }
            // A basin never reaches the granted half's own water surface.
            if (!float.IsNaN(f.WaterTop) &&
                PondNearPlane(f, x, z, shelf, f.WaterLeft, f.WaterRight, f.WaterNear)) return false;
            foreach (WaterPlane extra in plan.Extras)
                if (PondNearPlane(f, x, z, shelf, extra.Left, extra.Right, extra.Near)) return false;
            return true;
        }

        /// <summary>The gap to the clear plateau, taken from the plateau's own plan once it exists.</summary>
        private static float PondHull(Field f, float x, float z)
        {
            // Each hull rectangle is packed as (minX, minZ, maxX, maxZ). With no rectangles the
            // result is sqrt(float.MaxValue), so any gap test passes.
            float d2 = float.MaxValue;
            foreach (Vector4 b in HullOf(f.Anchor - VanillaBed))
            {
                // The distance per axis is zero inside the rectangle's span, so a point inside the
                // hull measures 0.
                float dx = Mathf.Max(Mathf.Max(b.x - x, 0f), x - b.z);
                float dz = Mathf.Max(Mathf.Max(b.y - z, 0f), z - b.w);
                d2 = Mathf.Min(d2, dx * dx + dz * dz);
            }
            return Mathf.Sqrt(d2);
        }

        /// <summary>True when the plane overlaps the x band, that span's lane gap, and the depth is near.</summary>
        private static bool PondNearPlane(Field f, float x, float z, float shelf, float left, float right, float near)
        {
            // The plane counts only when its near edge lies past Z0. The pond's box, padded by
            // shelf plus 6, must then reach past that edge and overlap its x span.
            return near > f.Z0 && z + shelf + 6f > near && x + shelf + 6f > left && x - shelf - 6f < right;
        }

        private static float PondLaneGap(Field f, float x, float z0, float z1)
        {
            // Only the path from 20 units ahead of the anchor to Zf is checked. An empty range
            // returns float.MaxValue.
            float lo = Mathf.Max(z0, f.Anchor.z + 20f);
            float hi = Mathf.Min(z1, f.Zf);
            if (lo > hi) return float.MaxValue;
            float gap = Mathf.Abs(x - PathX(f, hi));
            // The path x is sampled every 4 units from lo, with hi checked separately so the far
            // end is never missed.
            for (float z = lo; z < hi; z += 4f) gap = Mathf.Min(gap, Mathf.Abs(x - PathX(f, z)));
            return gap;
        }

        private static void WaterReadPlanes(Field f, WaterPlan plan)
        {
            // Reads ';'-separated entries of four integers in sixteenths: top above Base, near
            // relative to Zf, left and right. For example, 32 gives 2 units.
            string tail = TailValue(f.Tail, "waters");
            if (tail == null) return;
            try
            {
                string[] views = tail.Split(';');
                foreach (string view in views)
                {
                    string[] v = view.Split(',');
                    // A single malformed entry throws, and the handlers below clear every plane
                    // read so far.
                    if (v.Length != 4) throw new System.FormatException();
                    WaterPlane p = new WaterPlane { Top = f.Base + Int(v[0]) / 16f, Near = f.Zf + Int(v[1]) / 16f,
                                                    Far = float.PositiveInfinity, Left = Int(v[2]) / 16f, Right = Int(v[3]) / 16f };
                    // A plane of zero or negative width is refused as malformed.
                    if (p.Right <= p.Left) throw new System.FormatException();
                    plan.Extras.Add(p);
                }
            }
            catch (System.FormatException) { plan.Extras.Clear(); TailUnreadable("waters"); }
            catch (System.OverflowException) { plan.Extras.Clear(); TailUnreadable("waters"); }
        }

        private static void WaterReadBand(Field f, WaterPlan plan)
        {
            // Expects two sixteenth-unit heights above Base. Banded is only set once both parse.
            string tail = TailValue(f.Tail, "band");
            if (tail == null) return;
            try
            {
                string[] band = tail.Split(',');
                if (band.Length != 2) throw new System.FormatException();
                plan.BandLow = f.Base + Int(band[0]) / 16f;
                plan.BandHigh = f.Base + Int(band[1]) / 16f;
                plan.Banded = true;
            }
            catch (System.FormatException) { TailUnreadable("band"); }
            catch (System.OverflowException) { TailUnreadable("band"); }
        }

        private static WaterPlan WaterPlanOf(Field f)
        {
            WaterPlan plan = _water;
            // Returns the shared plan only when it was built for this field, and null otherwise.
            return plan != null && plan.Of == f ? plan : null;
        }

        /// <summary>How far below the flat top a column of a pond lies.</summary>
        private static float PondPit(WaterPond p, float d)
        {
            // Ice drops by the flat Drop inside R and eases to 0 over the next 4 units. Water adds
            // a parabolic bowl: Drop 0.4 and Depth 1 give 1.4 at the centre, 1.15 at R/2 and 0.4
            // at R, clamped to 0 further out.
            if (p.Ice) return p.Drop * (1f - FinalAscentSummitScree.Smooth((d - p.R) / 4f));
            float t = d / p.R;
            return Mathf.Max(0f, p.Drop + p.Depth * (1f - t * t));
        }

        /// <summary>Grounds a gap column in a granting half's own pond.</summary>
        private static BankColumn WaterBankColumn(Field f, Form m, WaterPlan plan, int x)
        {
            BankColumn bank = new BankColumn();
            uint seed = f.Plot.Seed;
            Join join = JoinAt(f, plan.Front, x, seed);
            // Columns with no join, or already banked by the join, get a bank that is off.
            if (join.Col < 0 || join.Bank) return bank;
            float px = f.CornerX(x);
            // The first extra plane that matches claims the column.
            for (int i = 0; i < plan.Extras.Count && !bank.On; i++)
            {
                WaterPlane p = plan.Extras[i];
                float t = p.Top + 0.6f;
                if (px < p.Left - 4f || px > p.Right + 4f) continue;
                // The bank is only needed where the join sits below the plane's top (plus 0.6) and
                // no more than 8 units past its near edge.
                if (join.Y >= t || join.Z > p.Near + 2f + 6f) continue;
                float rise = FinalAscentSummitScree.Noise(px / 22f, 0.5f, seed ^ 47692u ^ (uint)(24336 + 2 * i));
                float step = FinalAscentSummitScree.Noise(px / 9f, 2.5f, seed ^ 47693u ^ (uint)(24337 + 2 * i));
                bank.On = true;
                bank.Y = t;
                // Rise noise places the bank between 2 and 8 units past the near edge, but never
                // in front of the join.
                bank.Z = Mathf.Max(join.Z, p.Near + 2f + 6f * rise);
                // Step noise sets the bank slope: 0.35 when the noise is 0 and 0.6 when it is 1.
                bank.Slope = 0.35f + (0.6f - 0.35f) * step;
            }
            if (bank.On)
            {
                // The column leaves the rim set, so Rimmed drops only if it was snapped.
                m.Rimmed -= m.Snap[x] >= 0 ? 1 : 0;
                m.Snap[x] = -1;
                m.FrontZ[x] = bank.Z;
                m.BankEnd[x] = bank.Z;
                m.Banked++;
                plan.ExtraBanked++;
            }
            return bank;
        }

        private static void LayPond(Field f, Form m, Transform ground, PlateauPlot plot, WaterPlan plan, WaterPond p, WaterZone source, Material look)
        {
            // Laying stops with a warning if the material is missing, the water budget is spent,
            // or no cell lies under the level.
            if (look == null)
            {
                Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: no '{p.Def.Material}' material in the biome - the basin stays dry.");
                return;
            }
            // The budget slot is taken before the mesh is built.
            if (!FinalAscentStartBudget.TakeWater())
            {
                Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: over the cap of {3} water surfaces.");
                return;
            }
            // Water UVs follow the source zone's own water plane when it has one.
            Vector2 anchor = Vector2.zero, span = new Vector2(0.1f, 0.1f);
            // Ice and sources without a usable plane keep the default origin and a 0.1 scale.
            if (!p.Ice && source != null && source.waterPlane != null)
            {
                Bounds b = source.waterPlane.bounds;
                if (b.size.x > 1f && b.size.z > 1f)
                {
                    anchor = new Vector2(b.min.x, b.min.z);
                    // The reciprocal sizes make the UVs run 0 to 1 across the source plane.
                    span = new Vector2(1f / b.size.x, 1f / b.size.z);
                }
            }
            // Ice sits PondIceLift above the pond level.
            Mesh mesh = PondMesh(f, m, p, p.Level + (p.Ice ? PondIceLift : 0f), anchor, span);
            if (mesh == null)
            {
                Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: no ground cell under the water level - no surface.");
                return;
            }
            GameObject holder = new GameObject(p.Ice ? "FA_StartPondIce" : "FA_StartPondWater") { layer = MapLayer };
            holder.transform.SetParent(ground, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Assigning a tag that is not defined throws UnityException. Here that is logged and
            // the pond is kept.
            try { holder.tag = "DoNotBake"; }
            catch (UnityException e)
            { Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: tag {"DoNotBake"} missing ({e.Message}) - the light bake may see it."); }
            // The renderer and vertex count are stored on the pond for later use.
            p.Plane = renderer;
            p.Vertices = mesh.vertexCount;
            if (!p.Ice) PondZone(ground, plan, p, source, renderer);
            PondRim(plot, p);
            FoldPond(plot, p, look);
        }

        /// <summary>A flat sheet over every laid cell of the pond that dips under its level.</summary>
        private static Mesh PondMesh(Field f, Form m, WaterPond p, float y, Vector2 uvOrigin, Vector2 uvScale)
        {
            // Cells covering the shelf's bounding square, clamped to the grid. A square entirely
            // off the grid returns null.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((p.X - p.Shelf - f.X0) / 4f));
            int x1 = Mathf.Min(f.Nx - 1, Mathf.FloorToInt((p.X + p.Shelf - f.X0) / 4f));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((p.Z - p.Shelf - f.Z0) / 4f));
            int z1 = Mathf.Min(f.Nz - 1, Mathf.FloorToInt((p.Z + p.Shelf - f.Z0) / 4f));
            if (x1 < x0 || z1 < z0) return null;
            // The lookup table holds one entry per corner of the cell range, so w is the cell
            // count plus one.
            int w = x1 - x0 + 2;
            int[] at = new int[w * (z1 - z0 + 2)];
            for (int i = 0; i < at.Length; i++) at[i] = -1;
            var verts = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    if (!m.Laid[x, z]) continue;
                    float dx = f.X(x) - p.X, dz = f.Z(z) - p.Z;
                    float low = Mathf.Min(Mathf.Min(m.Corner[x, z], m.Corner[x + 1, z]),
                                          Mathf.Min(m.Corner[x, z + 1], m.Corner[x + 1, z + 1]));
                    if (dx * dx + dz * dz > p.Shelf * p.Shelf) continue;
                    // A cell joins the sheet when it is laid, its centre lies inside the shelf,
                    // and its lowest corner is under the level. Ice tolerates 0.01 above the
                    // level.
                    if (p.Ice ? low > p.Level + 0.01f : low >= p.Level) continue;
                    int a = PondVertex(f, at, w, x0, z0, x, z, y, uvOrigin, uvScale, verts, uv);
                    int b = PondVertex(f, at, w, x0, z0, x + 1, z, y, uvOrigin, uvScale, verts, uv);
                    int c = PondVertex(f, at, w, x0, z0, x + 1, z + 1, y, uvOrigin, uvScale, verts, uv);
                    int d = PondVertex(f, at, w, x0, z0, x, z + 1, y, uvOrigin, uvScale, verts, uv);
                    // Seen from above, both triangles wind clockwise, so Unity renders the sheet's
                    // top face.
                    tris.Add(a); tris.Add(d); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(b);
                }
            }
            if (tris.Count == 0) return null;
            Vector3[] normals = new Vector3[verts.Count];
            // The sheet is flat, so every normal points straight up.
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            Mesh mesh = new Mesh { name = p.Ice ? "FA_StartCamp Ice" : "FA_StartCamp Pond" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh readable on the CPU after upload.
            mesh.UploadMeshData(false);
            return mesh;
        }

        /// <summary>The shared vertex at a grid corner, added on first use.</summary>
        private static int PondVertex(Field f, int[] at, int w, int x0, int z0, int cx, int cz, float y, Vector2 uvOrigin, Vector2 uvScale,
                                      List<Vector3> verts, List<Vector2> uv)
        {
            // Corners are keyed by their offset inside the cell range, so neighbouring cells share
            // vertices.
            int key = cx - x0 + (cz - z0) * w;
            if (at[key] >= 0) return at[key];
            float px = f.CornerX(cx);
            float pz = f.CornerZ(cz);
            at[key] = verts.Count;
            verts.Add(new Vector3(px, y, pz));
            // The UVs come from world x and z, shifted by the origin and scaled.
            uv.Add(new Vector2((px - uvOrigin.x) * uvScale.x, (pz - uvOrigin.y) * uvScale.y));
            return at[key];
        }
    }
}
