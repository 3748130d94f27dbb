/*
 * Plans and builds the start camp's small ponds, and reads, banks and reports the further water
 * planes. PlanPond rolls a radius and tries placements against PondFits, which checks the anchor,
 * the climb path, the hull, earlier ponds, kept-out spots and the water planes. Each kept pond
 * goes into the shared WaterPlan and leaves a hard keep-out spot. LayPond then turns a planned
 * pond into a surface mesh over laid ground cells, a WaterZone for non-ice ponds, rim props and
 * print entries, in that order. WaterReadPlanes and WaterReadBand parse tail values in sixteenths,
 * WaterBankColumn carves shore banks into the Form's per-column arrays, and WaterLog and
 * FloodCheck report the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>One pond, planned: a radius rolled between the definition's
        /// bounds, then up to forty placements inside the walls; the first that
        /// fits and sits clear of the gloom line is kept.</summary>
        private static void PlanPond(Field f, PlateauPlot plot, WaterPlan plan, StartPond def, uint salt, int index, uint seed)
        {
            // Each pond owns a block of 64 roll streams starting at 1 + index * 64, and the 40
            // attempts stay inside it. With RMin 4, RMax 8 and a roll of 0.5, the radius is 6.
            float radius = def.RMin + (def.RMax - def.RMin) * plot.Roll(salt, 1 + index * 64, 0);
            // The shelf is the pond's footprint for every clearance test and for the mesh extent,
            // so radius 6 gives shelf 11.
            float shelf = radius + 5f;
            // This is the free width once each wall is inset by 30 m plus the shelf. With WallL 0,
            // WallR 200 and shelf 11, it is 200 - 82 = 118.
            float w = f.WallR - f.WallL - 2f * (30f + shelf);
            // This is the free depth between Z0 + 38 + shelf and Zf - Run - 28 - shelf. If it or
            // the width is not positive, the loop never runs and the pond is dropped.
            float h = f.Zf - f.Run - 28f - f.Z0 - 38f - 2f * shelf;
            // For the first pond of a definition with Near set, the first 20 attempts sit beside
            // the anchor. Later attempts fall back to the free rectangle.
            bool pinned = def.Near > 0f && index == 0;
            for (int a = 0; a < 40 && w > 0f && h > 0f; a++)
            {
                float x = f.WallL + 30f + shelf + w * plot.Roll(salt, 1 + index * 64 + a, 1);
                float z = f.Z0 + 38f + shelf + h * plot.Roll(salt, 1 + index * 64 + a, 2);
                if (pinned && a < 20)
                {
                    // The pinned attempt picks the anchor's left or right side. Its z keeps the
                    // free roll from the line above.
                    float side = plot.Roll(salt, 1 + index * 64 + a, 3) < 0.5f ? -1f : 1f;
                    // The pinned x lies just past the clearance PondFits demands, plus up to 40 m
                    // more.
                    x = f.Anchor.x + side * (PondReach(def, shelf) + 40f * plot.Roll(salt, 1 + index * 64 + a, 4));
                    // A pinned x outside the inset walls wastes the attempt rather than clamping
                    // it.
                    if (x < f.WallL + 30f + shelf || x > f.WallR - 30f - shelf) continue;
                }
                if (!PondFits(f, plan, def, x, z, shelf)) continue;
                float surface = Surface(f, x, z, seed);
                // cut is the drop from ground surface to water level: 0.4 for water, and the
                // clamped Depth (0.1 to 1) for ice.
                float cut = def.Ice ? Mathf.Clamp(def.Depth, 0.1f, 1f) : 0.4f;
                // This is the bowl depth below the level. Ice has none, so PondPit gives ice only
                // its Drop.
                float depth = def.Ice ? 0f : Mathf.Clamp(def.Depth, FieldSeeds, 1.2f);
                // The pond's lowest point must not sit below the gloom line plus 1.8. With surface
                // 10, cut 0.4 and depth 1, the bottom is 8.6, so a gloom line of 7 (threshold 8.8)
                // rejects the spot. With no gloom line, every fitting spot is kept.
                if (float.IsNaN(f.GloomLine) || !(surface - cut - depth < f.GloomLine + 0.6f + 1.2f))
                    plan.Ponds.Add(new WaterPond
                    {
                        Index = index, X = x, Z = z, R = radius, Shelf = shelf,
                        Reach = shelf * 1.5f, Top = surface,
                        Level = surface - cut, Depth = depth, Drop = cut, Ice = def.Ice, Def = def,
                    });
                else continue;
                // The hard spot makes PondFits and any later keep-out check skip this footprint.
                f.KeepOut.Add(new Spot { X = x, Z = z, R = shelf, Rock = false, Hard = true });
                // Only the first accepted attempt is kept.
                return;
            }
        }

        /// <summary>A pond's clearance from the anchor.</summary>
        private static float PondReach(StartPond def, float shelf)
            => (def.Near > 0f ? def.Near : 28f) + shelf + 4f;

        /// <summary>A footprint clear of the anchor, the path, the hull, every
        /// earlier pond, the kept-out spots and the water planes.</summary>
        private static bool PondFits(Field f, WaterPlan plan, StartPond def, float x, float z, float shelf)
        {
            // All checks compare squared distances to avoid square roots.
            Vector3 a = f.Anchor;
            float dx = x - a.x;
            float dz = z - a.z;
            float reach = PondReach(def, shelf);
            // The pad centre must be a full reach from the anchor. Over the pond's z span, the
            // climb path must stay 12 m beyond the shelf.
            if (dx * dx + dz * dz < reach * reach || PondLaneGap(f, x, z - shelf, z + shelf) < 12f + shelf) return false;
            // Ponds pinned near the anchor must still keep 1.5 shelves from the hull.
            if (def.Near > 0f && PondHull(f, x, z) < shelf * 1.5f) return false;
            if (def.HullGap > 0f && PondHull(f, x, z) < shelf + def.HullGap) return false;
            foreach (WaterPond q in plan.Ponds)
                if ((q.X - x) * (q.X - x) + (q.Z - z) * (q.Z - z) < (q.Shelf + shelf + 6f) * (q.Shelf + shelf + 6f)) return false;
            foreach (Spot s in f.KeepOut)
                if ((s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) < (s.R + shelf) * (s.R + shelf)) return false;
            // The main plane counts only when WaterTop is set. The further planes are always
            // tested.
            if (!float.IsNaN(f.WaterTop) && PondNearPlane(f, x, z, shelf, f.WaterLeft, f.WaterRight, f.WaterNear)) return false;
            foreach (WaterPlane p in plan.Extras)
                if (PondNearPlane(f, x, z, shelf, p.Left, p.Right, p.Near)) return false;
            return true;
        }

        /// <summary>The distance from a point to the nearest hull rectangle.</summary>
        private static float PondHull(Field f, float x, float z)
        {
            // This is the squared gap to the closest rectangle. With no rectangles it stays at
            // MaxValue.
            float gap = float.MaxValue;
            foreach (Vector4 r in HullOf(f.Anchor - VanillaBed))
            {
                // Each rectangle reads as x..z across and y..w deep. dx is 0 inside the span,
                // otherwise the overshoot. For x 0..10 and a point at 13, dx is 3.
                float dx = Mathf.Max(Mathf.Max(r.x - x, 0f), x - r.z);
                float dz = Mathf.Max(Mathf.Max(r.y - z, 0f), z - r.w);
                gap = Mathf.Min(gap, dx * dx + dz * dz);
            }
            // With dz 4 in that example, the result is 5.
            return Mathf.Sqrt(gap);
        }

        /// <summary>The pad's edge comes within 6 m of a water plane.</summary>
        private static bool PondNearPlane(Field f, float x, float z, float shelf,
            float left, float right, float near)
            => near > f.Z0 && z + shelf + 6f > near && x + shelf + 6f > left && x - shelf - 6f < right;

        /// <summary>The least distance from <paramref name="x"/> to the climb
        /// path between <paramref name="z0"/> and <paramref name="z1"/>.</summary>
        private static float PondLaneGap(Field f, float x, float z0, float z1)
        {
            // The path is only checked from 20 m past the anchor up to Zf.
            float lo = Mathf.Max(z0, f.Anchor.z + 20f);
            float hi = Mathf.Min(z1, f.Zf);
            // A span wholly outside that range imposes no path constraint.
            if (lo > hi) return float.MaxValue;
            // The upper end is sampled explicitly because the 4 m steps may stop short of it. For
            // lo 50 and hi 61, the samples are 50, 54, 58 and 61.
            float g = Mathf.Abs(x - PathX(f, hi));
            for (float z = lo; z < hi; z += 4f) g = Mathf.Min(g, Mathf.Abs(x - PathX(f, z)));
            return g;
        }

        /// <summary>The further water planes from the tail's "waters" value:
        /// four sixteenths per plane - top over the base, near edge past the
        /// far row, left and right. A malformed value clears them all.</summary>
        private static void WaterReadPlanes(Field f, WaterPlan plan)
        {
            // The value reads as "top,near,left,right" chunks separated by semicolons.
            string raw = TailValue(f.Tail, "waters");
            if (raw == null) return;
            try
            {
                // Any bad chunk clears every plane read so far, including planes from earlier good
                // chunks. A trailing semicolon yields an empty chunk and therefore clears them
                // all.
                foreach (string chunk in raw.Split(';'))
                {
                    string[] nums = chunk.Split(',');
                    if (nums.Length != 4) throw new FormatException();
                    // "32,-16,800,960" gives top Base + 2, near Zf - 1, left 50 and right 60. The
                    // plane runs on without a far edge.
                    WaterPlane p = new WaterPlane
                    {
                        Top = f.Base + Int(nums[0]) / 16f,
                        Near = f.Zf + Int(nums[1]) / 16f,
                        Far = float.PositiveInfinity,
                        Left = Int(nums[2]) / 16f,
                        Right = Int(nums[3]) / 16f,
                    };
                    // An empty or reversed span rejects the value.
                    if (p.Right <= p.Left) throw new FormatException();
                    plan.Extras.Add(p);
                }
            }
            catch (FormatException)
            {
                // Clearing keeps the further planes all-or-nothing.
                plan.Extras.Clear();
                TailUnreadable("waters");
            }
            catch (OverflowException)
            {
                plan.Extras.Clear();
                TailUnreadable("waters");
            }
        }

        /// <summary>The gloom band from the tail's "band" value, two
        /// sixteenths over the base.</summary>
        private static void WaterReadBand(Field f, WaterPlan plan)
        {
            // The value is "low,high" in sixteenths over the base.
            string raw = TailValue(f.Tail, "band");
            if (raw == null) return;
            try
            {
                string[] nums = raw.Split(',');
                if (nums.Length != 2) throw new FormatException();
                plan.BandLow = f.Base + Int(nums[0]) / 16f;
                plan.BandHigh = f.Base + Int(nums[1]) / 16f;
                // Banded is set last, so a failure on the second number leaves the band off even
                // though BandLow was already written.
                plan.Banded = true;
            }
            catch (FormatException) { TailUnreadable("band"); }
            catch (OverflowException) { TailUnreadable("band"); }
        }

        /// <summary>The field's water plan, or null when the stored plan
        /// belongs to another field.</summary>
        private static WaterPlan WaterPlanOf(Field f)
        {
            // _water holds a single plan. It is returned only when its Of field is this very Field
            // object.
            WaterPlan plan = _water;
            return plan != null && ReferenceEquals(plan.Of, f) ? plan : null;
        }

        /// <summary>One pond's bed drop at distance <paramref name="d"/> from
        /// its centre: an ice pond eases off past its radius, a water pond is
        /// a bowl.</summary>
        private static float PondPit(WaterPond p, float d)
        {
            // (d - R) / 4 is 0 at the radius and 1 four metres beyond, so the ice drop fades over
            // that band.
            if (p.Ice) return p.Drop * (1f - FinalAscentSummitScree.Smooth((d - p.R) / 4f));
            float u = d / p.R;
            // This is a parabola clamped at zero. For R 8, Drop 0.4 and Depth 1, the bed falls 1.4
            // at the centre and 0.4 at the radius, and reaches 0 at about 9.5 m.
            return Mathf.Max(0f, p.Drop + p.Depth * (1f - u * u));
        }

        /// <summary>A shore bank column against the first further plane the
        /// column meets below that plane's shore line.</summary>
        private static BankColumn WaterBankColumn(Field f, Form m, WaterPlan plan, int x)
        {
            BankColumn col = new BankColumn();
            uint hs = f.Plot.Seed;
            Join j = JoinAt(f, plan.Front, x, hs);
            // Columns with no join, or already banked by the front, are left untouched.
            if (j.Col < 0 || j.Bank) return col;
            float wx = f.CornerX(x);
            // The loop stops at the first plane that banks the column.
            for (int e = 0; e < plan.Extras.Count && !col.On; e++)
            {
                WaterPlane p = plan.Extras[e];
                float shore = p.Top + 0.6f;
                // The column must lie within 4 m of the plane's span. Its join must lie below the
                // shore line and no further than 8 m past the near edge.
                if (wx < p.Left - 4f || wx > p.Right + 4f || j.Y >= shore
                    || j.Z > p.Near + 2f + 6f) continue;
                // The salts differ per plane by 2 * e, so each plane's shore gets its own noise.
                float cut = FinalAscentSummitScree.Noise(wx / 22f, 0.5f, hs ^ 47692u ^ (uint)(24336 + 2 * e));
                float lip = FinalAscentSummitScree.Noise(wx / 9f, 2.5f, hs ^ 47693u ^ (uint)(24337 + 2 * e));
                col.On = true;
                col.Y = shore;
                // The bank sits between 2 and 8 m past the near edge as cut varies, but never in
                // front of the join itself.
                col.Z = Mathf.Max(j.Z, p.Near + 2f + 6f * cut);
                col.Slope = 0.35f + 0.25000003f * lip;
            }
            if (col.On)
            {
                // Rimmed drops only if the column was snapped. The snap is then cleared so the
                // bank owns the column.
                m.Rimmed -= m.Snap[x] >= 0 ? 1 : 0;
                m.Snap[x] = -1;
                m.FrontZ[x] = col.Z;
                m.BankEnd[x] = col.Z;
                m.Banked++;
                plan.ExtraBanked++;
            }
            return col;
        }

        /// <summary>Lay one pond: its surface mesh with the lake tile's
        /// material extent, its water zone, its rim and its print.</summary>
        private static void LayPond(Field f, Form m, Transform ground, PlateauPlot plot, WaterPlan plan, WaterPond p, WaterZone source, Material look)
        {
            // Without the named material, the basin is carved but left without water.
            if (look == null) { Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: no '{p.Def.Material}' material in the biome - the basin stays dry."); return; }
            if (!FinalAscentStartBudget.TakeWater()) { Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: over the cap of 3 water surfaces."); return; }
            // The fallback scale repeats the texture every 10 m of world space.
            Vector2 uvOrigin = Vector2.zero;
            Vector2 uvScale = new Vector2(0.1f, 0.1f);
            if (!p.Ice && source != null && source.waterPlane != null)
            {
                Bounds tile = source.waterPlane.bounds;
                // Near-flat or zero-sized tile bounds would give huge UV scales, so they keep the
                // fallback.
                if (tile.size.x > 1f && tile.size.z > 1f)
                {
                    uvOrigin = new Vector2(tile.min.x, tile.min.z);
                    // For a 40 m tile, the scale is 1/40, matching the lake tile's own texture
                    // mapping.
                    uvScale = new Vector2(1f / tile.size.x, 1f / tile.size.z);
                }
            }
            // Ice is lifted by PondIceLift above the level. Water sits exactly at it.
            Mesh mesh = PondMesh(f, m, p, p.Level + (p.Ice ? PondIceLift : 0f), uvOrigin, uvScale);
            if (mesh == null) { Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: no ground cell under the water level - no surface."); return; }
            GameObject go = new GameObject(p.Ice ? "FA_StartPondIce" : "FA_StartPondWater")
            {
                layer = MapLayer,
            };
            go.transform.SetParent(ground, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = look;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Setting an undefined tag throws UnityException. The pond is still kept, with a
            // warning.
            try { go.tag = "DoNotBake"; }
            catch (UnityException e) { Plugin.Log.LogWarning($"{Tag} Start pond {p.Index + 1}: tag DoNotBake missing ({e.Message}) - the light bake may see it."); }
            // The renderer and vertex count are stored before FoldPond prints them.
            p.Plane = r;
            p.Vertices = mesh.vertexCount;
            // Only water ponds get a zone. Ice stays walkable.
            if (!p.Ice) PondZone(ground, plan, p, source, r);
            PondRim(plot, p);
            FoldPond(plot, p, look);
        }

        /// <summary>The surface mesh: one quad per laid ground cell inside the
        /// shelf whose lowest corner sits under the level, UVs over the lake
        /// tile's own texture.</summary>
        private static Mesh PondMesh(Field f, Form m, WaterPond p, float y, Vector2 uvOrigin, Vector2 uvScale)
        {
            // Ground cells are 4 m wide. The cell range covers the shelf square, clamped to the
            // field.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((p.X - p.Shelf - f.X0) / 4f));
            int x1 = Mathf.Min(f.Nx - 1, Mathf.FloorToInt((p.X + p.Shelf - f.X0) / 4f));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((p.Z - p.Shelf - f.Z0) / 4f));
            int z1 = Mathf.Min(f.Nz - 1, Mathf.FloorToInt((p.Z + p.Shelf - f.Z0) / 4f));
            if (x1 < x0 || z1 < z0) return null;
            // The corner grid is one wider than the cell range in each direction.
            int w = x1 - x0 + 2;
            int[] at = new int[w * (z1 - z0 + 2)];
            for (int i = 0; i < at.Length; i++) at[i] = -1;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> irt = new List<int>();
            for (int cx = x0; cx <= x1; cx++)
                for (int cz = z0; cz <= z1; cz++)
                    if (m.Laid[cx, cz])
                    {
                        float dx = f.X(cx) - p.X;
                        float dz = f.Z(cz) - p.Z;
                        // under is the lowest of the cell's four corner heights.
                        float under = Mathf.Min(Mathf.Min(m.Corner[cx, cz], m.Corner[cx + 1, cz]), Mathf.Min(m.Corner[cx, cz + 1], m.Corner[cx + 1, cz + 1]));
                        if (dx * dx + dz * dz > p.Shelf * p.Shelf) continue;
                        // Ice accepts cells up to 0.01 above its level. Water needs the lowest
                        // corner strictly below the level.
                        if (p.Ice ? under > p.Level + 0.01f : under >= p.Level) continue;
                        int a = PondVertex(f, at, w, x0, z0, cx, cz, y, uvOrigin, uvScale, verts, uv);
                        int b = PondVertex(f, at, w, x0, z0, cx + 1, cz, y, uvOrigin, uvScale, verts, uv);
                        int c = PondVertex(f, at, w, x0, z0, cx + 1, cz + 1, y, uvOrigin, uvScale, verts, uv);
                        int d = PondVertex(f, at, w, x0, z0, cx, cz + 1, y, uvOrigin, uvScale, verts, uv);
                        // Winding a-d-c and a-c-b gives each triangle a +y face normal, matching
                        // the upward normals set below.
                        irt.Add(a); irt.Add(d); irt.Add(c); irt.Add(a); irt.Add(c); irt.Add(b);
                    }
            // If no cell qualifies, LayPond gets null and logs the dry basin.
            if (irt.Count == 0) return null;
            Vector3[] normals = new Vector3[verts.Count];
            for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
            Mesh mesh = new Mesh { name = p.Ice ? "FA_StartCamp Ice" : "FA_StartCamp Pond" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(irt, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // Passing false keeps the mesh readable on the CPU.
            mesh.UploadMeshData(false);
            return mesh;
        }

        /// <summary>Indexed corner vertex on the pond plane, UVs world-space
        /// over the lake tile's own texture.</summary>
        private static int PondVertex(Field f, int[] at, int w, int x0, int z0, int cx, int cz, float y,
                                      Vector2 uvOrigin, Vector2 uvScale, List<Vector3> verts, List<Vector2> uv)
        {
            // Corners shared by neighbouring cells map to one vertex through the at grid.
            int k = cx - x0 + (cz - z0) * w;
            if (at[k] >= 0) return at[k];
            float x = f.CornerX(cx);
            float z = f.CornerZ(cz);
            at[k] = verts.Count;
            verts.Add(new Vector3(x, y, z));
            // With a tile min of (100, 200) and size 40, corner (120, 210) maps to UV (0.5, 0.25).
            uv.Add(new Vector2((x - uvOrigin.x) * uvScale.x, (z - uvOrigin.y) * uvScale.y));
            return at[k];
        }

        /// <summary>The pond's water zone, its values taken from the vanilla
        /// zone when one is given, vanilla numbers otherwise.</summary>
        private static void PondZone(Transform ground, WaterPlan plan, WaterPond p, WaterZone source, MeshRenderer plane)
        {
            // The zone is 0.5 m deeper than the bowl. Its box is centred a depth below the level,
            // so its top is the water surface.
            float depth = p.Depth + 0.5f;
            p.ZoneAt = new Vector3(p.X, p.Level - depth, p.Z);
            GameObject go = new GameObject("FA_StartPondZone")
            {
                layer = MapLayer,
            };
            go.transform.SetParent(ground, false);
            go.transform.position = p.ZoneAt;
            WaterZone zone = go.AddComponent<WaterZone>();
            zone.waterPlane = plane;
            zone.waterDepth = depth;
            // For R 6 and Depth 1, the box is 20 × 3 × 20 m.
            float half = p.R + 4f;
            zone.zoneBounds = new Bounds(p.ZoneAt, new Vector3(2f * half, 2f * depth, 2f * half));
            bool copied = source != null;
            // Each value is copied from the source zone when there is one, otherwise taken from
            // the fixed fallbacks.
            zone.movementModifierShallow = copied ? source.movementModifierShallow : 0.5f;
            zone.movementModifierDeep = copied ? source.movementModifierDeep : 0.5f;
            zone.movementModifierJumping = copied ? source.movementModifierJumping : 0.3f;
            zone.jumpMultiplier = copied ? source.jumpMultiplier : 0.5f;
            zone.disableSprintJump = copied ? source.disableSprintJump : true;
            zone.animModDeep = copied ? source.animModDeep : 0.4f;
            zone.animModShallow = copied ? source.animModShallow : 0.75f;
            zone.waterVFX = PondSplash(source, go.transform, new Vector3(p.X, p.Level + PondIceLift, p.Z));
            p.Zone = zone;
            // The zone report is logged once per plan.
            if (plan.ZoneLogged) return;
            plan.ZoneLogged = true;
            CultureInfo inv = CultureInfo.InvariantCulture;
            Plugin.Log.LogInfo($"{Tag} Start pond zone "
                + (copied ? "values from '" + p.Def.ZoneFrom + "'" : "no '" + p.Def.ZoneFrom + "' in the pool, vanilla numbers")
                + ": " + zone.movementModifierShallow.ToString("0.##", inv) + "/" + zone.movementModifierDeep.ToString("0.##", inv)
                + ", jump " + zone.movementModifierJumping.ToString("0.##", inv) + "/" + zone.jumpMultiplier.ToString("0.##", inv)
                + ", " + (zone.disableSprintJump ? "no sprint jump." : "sprint jump kept."));
        }

        /// <summary>A copy of the vanilla zone's splash particles, stripped of
        /// meshes and not playing on awake.</summary>
        private static ParticleSystem PondSplash(WaterZone source, Transform parent, Vector3 at)
        {
            ParticleSystem vfx = source != null ? source.waterVFX : null;
            // With no source effect or no copy made, the zone gets no splash.
            GameObject go = vfx != null ? FinalAscentStartCopy.Make(vfx.gameObject, parent, "FA_StartPondSplash", StartKeep.Particles, false, false) : null;
            if (go == null) return null;
            go.SetActive(true);
            // Mesh renderers and filters are removed so only particles remain.
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mf);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
            }
            // The splash takes the source's rotation and world scale, placed at the pond surface.
            go.transform.SetPositionAndRotation(at, vfx.transform.rotation);
            go.transform.localScale = vfx.transform.lossyScale;
            FinalAscentStartBudget.Count("water", go, null);
            // Returns the root's ParticleSystem, which may be null if the root has none.
            return go.GetComponent<ParticleSystem>();
        }

        /// <summary>The pond's rim layers, each drawn from its named
        /// templates.</summary>
        private static void PondRim(PlateauPlot plot, WaterPond p)
        {
            StartLayer[] layers = p.Def.Rim;
            for (int index = 0; layers != null && index < layers.Length; index++)
            {
                StartLayer layer = layers[index];
                // Layers without names or with no positive count are skipped silently.
                if (layer == null || layer.Names == null || layer.Names.Length == 0 || layer.Most <= 0) continue;
                List<FinalAscentSummitScree.Look> looks = FinalAscentStartPool.Named(plot.Place, layer.Names);
                if (looks.Count == 0)
                {
                    Plugin.Log.LogWarning($"{Tag} Start pond rim '{string.Join("/", layer.Names)}': no template found.");
                    continue;
                }
                PondRimLayer(plot, p, layer, index, looks);
            }
        }

        /// <summary>
        /// Places up to Most props of one rim layer, in three modes. Layers whose first name starts
        /// with "lilypad" float on the surface. OnPivot layers stand inside the water. All others
        /// ring the shore.
        /// </summary>
        private static void PondRimLayer(PlateauPlot plot, WaterPond p, StartLayer layer, int index, List<FinalAscentSummitScree.Look> looks)
        {
            bool surface = layer.Names[0].StartsWith("lilypad", StringComparison.OrdinalIgnoreCase);
            bool floating = !surface && layer.OnPivot;
            // Props standing in water reserve a tighter footprint, 0.3 of their radius instead of
            // 0.5.
            float fit = floating ? 0.3f : 0.5f;
            string kind = string.IsNullOrEmpty(layer.Kind) ? "cover" : layer.Kind;
            int placed = 0;
            // Up to eight attempts per wanted prop are allowed.
            for (int attempt = 0; attempt < layer.Most * 8 && placed < layer.Most; attempt++)
            {
                // Once the budget refuses the kind, the unplaced remainder is reported and the
                // layer stops.
                if (!FinalAscentStartBudget.Fits(kind))
                {
                    FinalAscentStartBudget.Refused(kind, layer.Most - placed);
                    return;
                }
                // The seed mixes the layer index with pond index * 4096 + attempt, so each pond
                // and attempt rolls apart.
                uint s = FinalAscentSummitScree.Mix(plot.Seed, (uint)(24323 + index), (uint)(p.Index * 4096 + attempt));
                FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(looks, s, true, true);
                if (look == null) break;
                int sector = FinalAscentStartRelief.Pick(FinalAscentSummitScree.Roll(s, 0));
                float dist = surface ? p.R * (FieldSeeds + 0.65f * FinalAscentSummitScree.Roll(s, 1))
                           : floating ? p.R * (0.15f + WadeSpan * FinalAscentSummitScree.Roll(s, 1))
                           : p.R + 0.8f + 2.4f * FinalAscentSummitScree.Roll(s, 1);
                // The sideways jitter is ±10% of the radius in the water and ±1.5 m on the shore.
                float side = (FinalAscentSummitScree.Roll(s, 2) * 2f - 1f) * (surface || floating ? 0.1f * p.R : 1.5f);
                float x = p.X + FinalAscentStartRelief.DirX(sector) * dist - FinalAscentStartRelief.DirZ(sector) * side;
                float z = p.Z + FinalAscentStartRelief.DirZ(sector) * dist + FinalAscentStartRelief.DirX(sector) * side;
                if (!plot.Laid(x, z)) continue;
                float ground = plot.MeshHeight(x, z, out Vector3 nrm);
                // Surface props need water at least 0.1 deep, and standing props at least 0.5.
                // Shore props need ground no more than 0.05 below the level and a slope whose
                // normal y is at least 0.6, about 53°.
                if (surface ? ground >= p.Level - 0.1f
                    : floating ? ground > p.Level - 0.5f
                    : nrm.y < 0.6f || ground < p.Level - 0.05f) continue;
                float scale = layer.ScaleMax > 0f ? layer.ScaleMin + (layer.ScaleMax - layer.ScaleMin) * FinalAscentSummitScree.Roll(s, 4) : 1f;
                scale = Mathf.Max(scale, 0.01f);
                // t is the template radius in world units, normalised by the template's unit width
                // and scaled.
                float t = look.Radius / (look.Unit.x > 0.001f ? look.Unit.x : 1f) * scale;
                if (!plot.IsFree(x, z, t * fit, false)) continue;
                float sink = layer.SinkMax > 0f ? layer.SinkMin + (layer.SinkMax - layer.SinkMin) * FinalAscentSummitScree.Roll(s, 9) : 0f;
                // Lilies sit just under the level. Other props sink by a rolled share of their
                // height.
                float satY = surface ? p.Level - 0.05f : ground - 0.15f - sink * look.Tall / (look.Unit.y > 0.001f ? look.Unit.y : 1f) * scale;
                // Non-floating props are lowered by the template's Low so their base meets the
                // ground.
                float lift = floating ? 0f : look.Low / (look.Unit.y > 0.001f ? look.Unit.y : 1f) * scale;
                GameObject root = plot.Put(look.Source, "FA_StartPondRim_" + look.Name, new Vector3(x, satY - lift, z), FinalAscentSummitScree.Roll(s, 5) * 360f, 0f, Vector3.up, scale, layer.Keep, layer.Solid, layer.Shadow, layer.Material, kind, 'w');
                if (root == null) continue;
                // Recording the spot stops later props overlapping this one.
                if (plot.Spots != null) plot.Spots.Add(new Spot { X = x, Z = z, R = t * fit, Rock = false });
                placed++;
                p.Lilies += surface ? 1 : 0;
                p.RimCount += !surface ? 1 : 0;
            }
        }

        /// <summary>Folds the pond and its zone into the start print.</summary>
        private static void FoldPond(PlateauPlot plot, WaterPond p, Material look)
        {
            // The fields are printed in a fixed order, so changing it changes every pond's print.
            StartPrint print = plot.Print;
            if (print == null) return;
            print.At('w', p.X);
            print.At('w', p.Z);
            print.At('w', p.R);
            print.At('w', p.Level);
            print.At('w', p.Depth);
            print.Add('w', p.Vertices);
            print.Add('w', p.Ice ? 1 : 0);
            // The material is printed as a stable hash of its name.
            print.Add('w', FinalAscentGeneration.StableHash(look.name));
            if (p.Zone == null) return;
            print.At('w', p.ZoneAt.x);
            print.At('w', p.ZoneAt.y);
            print.At('w', p.ZoneAt.z);
            print.At('w', p.Zone.zoneBounds.size.x);
            print.At('w', p.Zone.zoneBounds.size.y);
            foreach (float v in new[]
                     {
                         p.Zone.movementModifierShallow, p.Zone.movementModifierDeep,
                         p.Zone.movementModifierJumping, p.Zone.jumpMultiplier,
                         p.Zone.animModDeep, p.Zone.animModShallow,
                     })
                print.Add('w', Mathf.RoundToInt(v * 1000f));
            print.Add('w', p.Zone.disableSprintJump ? 1 : 0);
            print.Add('w', p.Zone.waterVFX != null ? 1 : 0);
        }

        /// <summary>Prints the further planes and the band, and reports the
        /// shore bank and the band fill.</summary>
        private static void WaterLog(Field f, Form m, WaterPlan plan, PlateauPlot plot)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            StartPrint print = plot.Print;
            foreach (WaterPlane p in plan.Extras)
                if (print != null) { print.At('w', p.Top); print.At('w', p.Near); print.At('w', p.Left); print.At('w', p.Right); }
            if (plan.Banded && print != null) { print.At('w', plan.BandLow); print.At('w', plan.BandHigh); }
            // The main plane counts only when WaterTop is set.
            int n = (float.IsNaN(f.WaterTop) ? 0 : 1) + plan.Extras.Count;
            if (n > 0) Plugin.Log.LogInfo($"{Tag} Start waters: {n} plane{(n == 1 ? "" : "s")}, shore bank on {m.Banked} columns" + (plan.Extras.Count > 0 ? $" ({plan.ExtraBanked} on the further planes)" : "") + ".");
            if (plan.Banded)
            {
                int free = 0;
                for (int x = 0; f.Ridge != null && x < f.Nx; x++)
                    for (int k = 0; k < f.RidgeNz; k++) free += !float.IsNaN(f.Ridge[x, k]) ? 1 : 0;
                Plugin.Log.LogInfo($"{Tag} Start front fill (Gloom band {plan.BandLow.ToString("F0", inv)}..{plan.BandHigh.ToString("F0", inv)}): {free.ToString("N0", inv)} free cells.");
            }
        }

        /// <summary>Compares every swamp-material water zone in the scene
        /// with the ponds' own zone and reports how many differ.</summary>
        private static void FloodCheck(WaterPlan plan)
        {
            WaterZone own = null;
            // The last pond with a zone is the reference.
            foreach (WaterPond p in plan.Ponds) if (p.Zone != null) own = p.Zone;
            int zones = 0;
            int differ = 0;
            // With no pond zone, the report shows zero zones.
            if (own != null)
                foreach (WaterZone z in UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    Material mat = z.waterPlane != null ? z.waterPlane.sharedMaterial : null;
                    // Only zones whose plane material name contains "swamp", in any case, are
                    // compared.
                    if (mat == null || mat.name.IndexOf("swamp", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    zones++;
                    // Only the deep modifier, jump multiplier and sprint-jump flag are compared.
                    differ += Mathf.Approximately(z.movementModifierDeep, own.movementModifierDeep)
                        && Mathf.Approximately(z.jumpMultiplier, own.jumpMultiplier)
                        && z.disableSprintJump == own.disableSprintJump ? 0 : 1;
                }
            Plugin.Log.LogInfo($"{Tag} Start pond zone check: {zones} swamp-material zone(s) in the scene, {differ} differ from the ponds' deep speed, jump and sprint-jump values"
                + (differ > 0 ? " - Flood's pick may differ." : " (Flood picks the same)."));
        }

        /// <summary>The mod note appended to lines about the place being
        /// built; empty for any other place.</summary>
        internal static string ModNote(ChainInstance place)
            => place != null && ReferenceEquals(place, _modNotePlace) && _modNote != null ? (", " + _modNote) : "";

        /// <summary>The place's mod id in parentheses, or empty when it has
        /// none.</summary>
        internal static string ModLabel(ChainInstance place)
            => place != null && place.ModId != null ? (" (mod '" + place.ModId + "')") : "";
    }
}
