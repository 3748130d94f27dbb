/*
 * Places landmark marks on the start plateau. MarkPlan rolls a seeded spot for each landmark or
 * side grove beside the path or anchor, then records MarkSlots, optional pads and hard keep-out
 * guards. MarkPlace stands a template body on that ground, and MarkParts rings it with part groups
 * that ignore the mark's own guards. MarkGlows lights named spots, and MarkWake rescales status
 * zones and caps the lights. The shared static lists carry state between steps, so landmark and
 * grove glows need MarkPlan and MarkPlace to have run first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Derives the roll windows for one mark. The definition supplies dx bounds only if one is
        /// positive, and z bounds only if one is nonzero; otherwise grove or main defaults apply.
        /// Min/Max make reversed bounds still give low &lt;= high. zBase is the anchor's z for
        /// FromAnchor marks, Zf when z bounds are given, else Zf - Run. For example, a null
        /// definition with grove false gives dxMin 28 and zBase Zf - Run.
        /// </summary>
        private static void MarkRanges(Field f, StartLandmark def, bool grove, out float dxMin, out float dxMax, out float zMin, out float zMax, out float zBase)
        {
            bool hasX = def != null && (def.DxMin > 0f || def.DxMax > 0f);
            bool hasZ = def != null && (def.ZMin != 0f || def.ZMax != 0f);
            dxMin = hasX ? Mathf.Min(def.DxMin, def.DxMax) : grove ? 38f : 28f;
            dxMax = hasX ? Mathf.Max(def.DxMin, def.DxMax) : grove ? MarkGroveDxMax : MarkDxMax;
            zMin = hasZ ? Mathf.Min(def.ZMin, def.ZMax) : grove ? MarkGroveZMin : MarkZMin;
            zMax = hasZ ? Mathf.Max(def.ZMin, def.ZMax) : grove ? MarkGroveZMax : MarkZMax;
            zBase = def != null && def.FromAnchor ? f.Anchor.z : (hasZ ? f.Zf : f.Zf - f.Run);
        }
        // The body's own footprint, and the clearance that also keeps its parts' ring inside.
        private static float MarkBody(StartLandmark def)
        {
            // A definition with neither a footprint nor a cut radius still gets a body radius of
            // 6.
            float own = Mathf.Max(def.Footprint, def.CutRadius);
            return own > 0f ? own : 6f;
        }
        /// <summary>
        /// Widens the body radius to cover every non-null part group's reach plus 3. For example,
        /// body 6 with part reaches 10 and 4 gives max(6, 13, 7) = 13, so the guard disc spans the
        /// whole ring.
        /// </summary>
        private static float MarkClear(StartLandmark def)
        {
            float clear = MarkBody(def);
            if (def.Parts != null)
                foreach (StartLayer m in def.Parts)
                    if (m != null) clear = Mathf.Max(clear, m.GroupReach + 3f);
            return clear;
        }
        private static float MarkStand(Field f, StartLandmark def, float z, int side, float dx)
        {
            // side gives the offset direction; MarkPlan negates it for a pair's twin, mirroring it
            // across the same centre line.
            return (def.FromAnchor ? f.Cx : PathX(f, z)) + side * dx;
        }
        /// <summary>
        /// Tests a candidate mark centre in order: walls by clear + 2, the front edge Z0 by clear +
        /// 4, the far edge Zf by clear, the anchor disc of radius 24 + body, the lane (12 + body
        /// from the path, only when lane is set), and then every keep-out disc, which must stay
        /// clear + its own radius away.
        /// </summary>
        private static bool MarkFits(Field f, float x, float z, float body, float clear, bool lane)
        {
            if (x < f.WallL + clear + 2f || x > f.WallR - clear - 2f
                || z < f.Z0 + clear + 4f || z > f.Zf - clear) return false;
            Vector3 a = f.Anchor; float ax = x - a.x, az = z - a.z, g = 24f + body;
            if (ax * ax + az * az < g * g) return false; // the anchor's clearing and the mark must not overlap
            if (lane && Mathf.Abs(x - PathX(f, z)) < 12f + body) return false;
            foreach (Spot k in f.KeepOut)
            {
                float ex = x - k.X, ez = z - k.Z, gap = clear + k.R;
                if (ex * ex + ez * ez < gap * gap) return false;
            }
            return true;
        }
        /// <summary>
        /// Tries up to 16 seeded rolls, each using its own roll index, until the mark fits; a pair
        /// needs both mirrored copies to fit on the same roll. The planned copies then add their
        /// guards to KeepOut, so marks planned later avoid them, and to MarkOwn, so their own parts
        /// are not kept out.
        /// </summary>
        private static void MarkPlan(Field f, PlateauPlot plot, StartLandmark def, bool grove, int side)
        {
            uint salt = MarkSalt(def, grove);
            MarkRanges(f, def, grove, out float dxMin, out float dxMax, out float zMin, out float zMax, out float zBase);
            float body = MarkBody(def), clear = MarkClear(def);
            // The lane test applies only when the mark may stand at least 20 from the path;
            // MarkPartFits reuses this flag for the parts.
            bool lane = dxMax >= 20f;
            float dx = 0f, z = 0f, sx = 0f;
            bool fits = false;
            for (int tries = 0; tries < 16 && !fits; tries++)
            {
                dx = dxMin + (dxMax - dxMin) * plot.Roll(salt, tries, 0);
                z = zBase + zMin + (zMax - zMin) * plot.Roll(salt, tries, 1);
                sx = MarkStand(f, def, z, side, dx);
                fits = MarkFits(f, sx, z, body, clear, lane) && (!def.Pair || MarkFits(f, MarkStand(f, def, z, -side, dx), z, body, clear, lane));
            }
            // When nothing fits, it reuses roll 0 and not the last try; MarkPlace logs this as
            // "first roll used".
            if (!fits) { dx = dxMin + (dxMax - dxMin) * plot.Roll(salt, 0, 0); z = zBase + zMin + (zMax - zMin) * plot.Roll(salt, 0, 1); }
            // Forces z into the field even for a non-fitting roll; MarkInside falls back to the
            // midpoint when the window is inverted.
            z = MarkInside(z, f.Z0 + clear + 4f, f.Zf - clear);
            for (int copy = 0; copy < (def.Pair ? 2 : 1); copy++)
            {
                float cx = MarkInside(MarkStand(f, def, z, copy == 0 ? side : -side, dx), f.WallL + clear + 2f, f.WallR - clear - 2f);
                MarkSlot slot = new MarkSlot { Def = def, Grove = grove, Copy = copy, X = cx, Z = z, Fits = fits, Lane = lane };
                // A pad exists for a flat footprint or for a basin whose radius and depth are both
                // positive. The rim defaults to 8 when no pedestal is set.
                if (def.Footprint > 0f || (def.CutRadius > 0f && def.CutDepth > 0f))
                {
                    slot.Pad = new MarkPad { X = cx, Z = z, Flat = def.Footprint,
                        Rim = def.Pedestal > 0f ? def.Pedestal : 8f, CutRadius = def.CutRadius, CutDepth = def.CutDepth };
                    MarkPads.Add(slot.Pad);
                }
                // The guard is one unit wider than the clearance and is marked Hard.
                Spot guard = new Spot { X = cx, Z = z, R = clear + 1f, Hard = true };
                f.KeepOut.Add(guard); MarkOwn.Add(guard);
                MarkSlots.Add(slot);
            }
        }
        private static uint MarkSalt(StartLandmark def, bool grove)
        {
            // Because MarkPlace and MarkParts also go through this, a definition's body and parts
            // draw from the same salt unless a part sets its own.
            return def.Salt != 0u ? def.Salt : (grove ? MarkSaltGrove : MarkSaltMain);
        }
        private static float MarkInside(float value, float low, float high)
        {
            // Written as !(low <= high) so a NaN bound also takes the midpoint. For example, low
            // 10 and high 4 give 7.
            if (!(low <= high)) return (low + high) * 0.5f;
            return Mathf.Clamp(value, low, high);
        }
        private static float MarkPadLevel(Field f, MarkPad pad)
        {
            // The pad height is computed once and cached; it stays NaN while the field has no
            // plot. The busy flag is raised only around the Surface call and is lowered in finally
            // even if that call throws.
            if (float.IsNaN(pad.Height) && f.Plot != null)
            {
                _markPadBusy = true; try { pad.Height = Surface(f, pad.X, pad.Z, f.Plot.Seed); } finally { _markPadBusy = false; }
            }
            return pad.Height;
        }
        /// <summary>
        /// Returns the number of objects placed: 1 for the body plus its parts. A mark that names
        /// templates but finds none, gets no pick, or is refused by the budget returns 0 and places
        /// no parts.
        /// </summary>
        private static int MarkPlace(FinalAscentStartPlot p, PlateauPlot plot, MarkSlot slot)
        {
            StartLandmark def = slot.Def; string label = slot.Grove ? "side grove" : "landmark";
            bool some = def.Names != null && def.Names.Length > 0;
            float surface = MarkGround(plot, slot);
            string made = "parts only", subsinks = "";
            int stripped = 0, water = 0;
            if (some)
            {
                List<FinalAscentSummitScree.Look> shapes = MarkTemplates(p, def.Names);
                if (shapes.Count == 0)
                {
                    Plugin.Log.LogWarning("[FinalAscent] Start " + label + ": no template for " + string.Join("/", def.Names) + " - skipped."); return 0;
                }
                uint salt = MarkSalt(def, slot.Grove);
                // Adding Copy gives the twin a different roll stream, so its pick, scale and yaw
                // can differ from the first copy.
                int end = MarkTwinNear + slot.Copy;
                FinalAscentSummitScree.Look pick = FinalAscentSummitScree.Pick(shapes, FinalAscentSummitScree.Mix(p.Seed, salt, (uint)end), true, true);
                if (pick == null) return 0;
                // Skew bends the roll by Pow before it is spread over the scale range; without a
                // range, the template's natural scale is used.
                float scale = def.ScaleMin > 0f || def.ScaleMax > 0f ? def.ScaleMin + (def.ScaleMax - def.ScaleMin) * StartLayer.Skew(p.Roll(salt, end, 0), def.Pow)
                    : FinalAscentStartPool.NaturalScale(pick);
                // Yaw stays within ±30 degrees; for example, roll 0.75 gives 15.
                float yaw = (p.Roll(salt, end, 1) - 0.5f) * 60f;
                // Sinks by 5% of the scaled height, at most 2. For example, Tall 20 at scale 1.5
                // gives min(2, 1.5) = 1.5.
                float sink = Mathf.Min(2.0f, 0.05f * pick.Tall * scale);
                GameObject body = p.Put(pick.Source, pick.Name, new Vector3(slot.X, surface - sink, slot.Z), yaw, 0f, Vector3.up, scale, def.Keep, true, true, null, "landmarks", 'l');
                if (body == null) { Plugin.Log.LogWarning("[FinalAscent] Start " + label + " '" + pick.Name + "': refused by the budget - skipped."); return 0; }
                stripped = MarkStrip(body, def.Strip); water = MarkWater(body);
                MarkPlaced.Add(new MarkMade { Root = body, Scale = scale, Main = true });
                slot.Stood = true; made = "'" + pick.Name + "'";
                subsinks = string.Format(", scale {0:F2}, {1} components stripped, {2} water meshes DoNotBake", scale, stripped, water);
            }
            // Part budget is 12 for a grove and 60 for a landmark, one less when a body was
            // placed.
            int groups = (slot.Grove ? 12 : 60) - (some ? 1 : 0);
            int parts = MarkParts(p, plot, slot, groups);
            // Without a body of its own, the mark stands once any of its parts did.
            slot.Stood |= !some && parts > 0;
            string pad = slot.Pad != null ? string.Format(", pedestal r {0:F1} +{1:F1}", slot.Pad.Flat, slot.Pad.Rim)
                + (slot.Pad.CutDepth > 0f ? string.Format(", basin r {0:F1} / {1:F1} m", slot.Pad.CutRadius, slot.Pad.CutDepth) : "") : "";
            Plugin.Log.LogInfo(string.Format("{0} Start {1} {2}: {3}at x {4:F1} z {5:F1}, ground ",
                Tag, label, made, slot.Copy == 0 ? "" : "twin ", slot.X, slot.Z)
                + string.Format("{0:F1}{1}{2}, {3} parts", surface, subsinks, pad, parts)
                + (slot.Fits ? "" : ", no free slot - first roll used") + ".");
            // Records the mark kind (2 for a grove, 1 for a landmark) and the part count in the
            // 'l' print.
            p.Print.Add('l', slot.Grove ? 2 : 1); p.Print.Add('l', parts);
            return (some ? 1 : 0) + parts;
        }
        /// <summary>
        /// A flat pad uses its cached level; otherwise, or when that level is NaN, the mesh height
        /// is used, raised by the pad's cut depth.
        /// </summary>
        private static float MarkGround(PlateauPlot plot, MarkSlot slot)
        {
            if (slot.Pad != null && slot.Pad.Flat > 0f)
            {
                float plate = MarkPadLevel(plot.F, slot.Pad);
                if (!float.IsNaN(plate)) return plate;
            }
            Vector3 nm;
            return plot.MeshHeight(slot.X, slot.Z, out nm) + (slot.Pad != null ? slot.Pad.CutDepth : 0f);
        }
        // Parts ring the body so the read is one monument.
        private static int MarkParts(FinalAscentStartPlot p, PlateauPlot plot, MarkSlot slot, int room)
        {
            // Walks the groups in order until room is spent. Null groups and groups with no
            // templates are skipped and use none of the budget.
            StartLayer[] parts = slot.Def.Parts;
            if (parts == null) return 0;
            uint bodySalt = MarkSalt(slot.Def, slot.Grove); int placed = 0;
            for (int g = 0; g < parts.Length && placed < room; g++)
            {
                StartLayer def = parts[g]; if (def == null) continue;
                List<FinalAscentSummitScree.Look> shapes = MarkTemplates(p, def.Names); if (shapes.Count == 0) continue;
                uint salt = def.Salt != 0u ? def.Salt : bodySalt;
                // Each copy gets 512 roll indices and each group 64. Members use baseSalt + 1 + m,
                // and the cap of 63 members keeps them below the next group's base.
                int baseSalt = 200 + slot.Copy * 512 + g * 64, spread = Mathf.Max(0, def.GroupMax - def.GroupMin);
                // For example, GroupMin 3, GroupMax 6 and roll 0.5 give spread 3 and (int)(0.5 *
                // 4) = 2, so 5 members. The result is always between 1 and 63.
                int total = Mathf.Min(63, Mathf.Max(1, def.GroupMin + Mathf.Min(spread, (int)(p.Roll(salt, baseSalt, 0) * (spread + 1)))));
                float reach = def.GroupReach > 0f ? def.GroupReach : 6f;
                int offset = Mathf.Min(15, (int)(p.Roll(salt, baseSalt, 1) * 16f));
                for (int m = 0; m < total && placed < room; m++)
                {
                    int g2 = baseSalt + 1 + m;
                    // Members are spread evenly over the 16 directions from a rolled start. For
                    // example, offset 3 with total 4 gives indices 3, 7, 11, 15; & 15 wraps past
                    // the end.
                    Vector2 dir = MarkDir[(offset + m * 16 / total) & 15];
                    // The distance is reach times MarkPartNear, plus up to a further 0.33 of
                    // reach.
                    float near = reach * (MarkPartNear + 0.33f * p.Roll(salt, g2, 0));
                    float x = slot.X + dir.x * near, z = slot.Z + dir.y * near;
                    FinalAscentSummitScree.Look pick = FinalAscentSummitScree.Pick(shapes, FinalAscentSummitScree.Mix(p.Seed, salt, (uint)g2), true, true);
                    if (pick == null) continue;
                    float bend = StartLayer.Skew(p.Roll(salt, g2, 1), def.Pow);
                    // A height range sets scale as target height over template height, which is
                    // floored at 0.01. For example, heights 2 to 4, bend 0.5 and Tall 1.5 give 3 /
                    // 1.5 = 2.
                    float scale = def.HeightMax > 0f ? (def.HeightMin + (def.HeightMax - def.HeightMin) * bend) / Mathf.Max(pick.Tall, 0.01f)
                        : def.ScaleMin + (def.ScaleMax - def.ScaleMin) * bend;
                    scale = scale > 0f ? scale : FinalAscentStartPool.NaturalScale(pick);
                    bool rock = def.Kind == "rock";
                    float radius = pick.Radius * scale;
                    // Rocks skip the slope limit and cover skips the fan-sector test; a failed
                    // member is dropped without using room.
                    if (!MarkPartFits(plot, slot, x, z, radius, rock, def.Kind == "cover", out float level, out Vector3 normal)) continue;
                    float tilt = 0f; Vector3 axis = Vector3.up;
                    // Non-upright, non-rock templates with an UpToNormal setting lean to the
                    // ground normal. Otherwise a TiltMax gives a random tilt of up to ±TiltMax
                    // about one of the 16 directions.
                    if (!def.Upright && !rock && FinalAscentStartPool.UpToNormal(pick) > 0f)
                        tilt = plot.NormalTilt(pick, normal, out axis);
                    else if (!def.Upright && def.TiltMax > 0f)
                    {
                        tilt = (p.Roll(salt, g2, 3) - 0.5f) * 2f * def.TiltMax;
                        Vector2 lean = MarkDir[Mathf.Min(15, (int)(p.Roll(salt, g2, 4) * 16f))];
                        axis = new Vector3(lean.x, 0f, lean.y);
                    }
                    float sink = (def.SinkMin + (def.SinkMax - def.SinkMin) * p.Roll(salt, g2, 5)) * pick.Tall * scale;
                    // Sink is a rolled fraction of the scaled height. Rocks also drop by their
                    // scaled Low, which seats their lowest point at the sunk level.
                    float foot = level - sink - (rock ? pick.Low * scale : 0f);
                    float yaw = p.Roll(salt, g2, 2) * 360f;
                    GameObject made = p.Put(pick.Source, pick.Name, new Vector3(x, foot, z), yaw, tilt, axis, scale, def.Keep, def.Solid, def.Shadow, def.Material, "landmarks", 'l');
                    if (made == null) continue;
                    MarkPlaced.Add(new MarkMade { Root = made, Scale = scale, Main = false });
                    placed++;
                    // Decor replays from the part's own spot, pose and mix, so it follows the
                    // part.
                    if (def.Decor != null)
                        FinalAscentStartDecor.Replay(p, made, pick.Source, def.Decor,
                            new Vector3(x, foot, z), yaw, tilt, axis, Quaternion.identity, scale,
                            FinalAscentSummitScree.Mix(p.Seed, salt, (uint)g2), 'l', "plant");
                }
            }
            return placed;
        }
        private static bool MarkPartFits(PlateauPlot plot, MarkSlot slot, float x, float z, float r)
        {
            // Treats the part as both rock and cover, which skips the slope and fan-sector tests.
            return MarkPartFits(plot, slot, x, z, r, true, true, out _, out _);
        }
        /// <summary>
        /// Rejects in order: out of bounds, unlaid ground, within 6 + r of the hull, inside the
        /// anchor disc, on the lane, in the fan sector (unless cover), on a slope with normal.y
        /// below 0.8 (unless rock), or overlapping a keep-out disc that is not the mark's own.
        /// </summary>
        private static bool MarkPartFits(PlateauPlot plot, MarkSlot slot, float x, float z, float r, bool rock, bool cover, out float level, out Vector3 normal)
        {
            Field f = plot.F; level = 0f; normal = Vector3.up;
            if (x < f.WallL + r + 2f || x > f.WallR - r - 2f || z < f.Z0 + r + 4f || z > f.Zf - r) return false;
            if (!plot.Laid(x, z)) return false;
            // With hull parts it uses the measured gap; otherwise it uses the hull's bounding
            // rectangle grown by 6 + r.
            bool outside = plot.HullParts != null ? plot.HullGap(x, z) >= 6f + r
                : !(x > plot.HullMin.x - 6f - r && x < plot.HullMax.x + 6f + r && z > plot.HullMin.y - 6f - r && z < plot.HullMax.y + 6f + r);
            if (!outside) return false;
            Vector3 b = f.Anchor; float ax = x-b.x, az = z-b.z, g = 24f+r;
            if (ax*ax+az*az < g*g) return false; // the anchor's clearing
            if (slot.Lane && Mathf.Abs(x - plot.PathX(z)) < 12f + r) return false; // no clutter on the cleared lane
            if (!cover && plot.InFanSector(x, z, r, 26f)) return false;
            level = plot.MeshHeight(x, z, out normal);
            if (!rock && normal.y < 0.8f) return false;
            // Parts wider than 1.5 take the lowest ground within half their radius, so their base
            // is not left hanging on a dip.
            if (r > 1.5f) level = Mathf.Min(level, plot.Lowest(x, z, 0.5f * r));
            foreach (Spot k in f.KeepOut)
            {
                if (MarkOwned(k)) continue; // the mark's own guards do not keep its parts out
                float ex = x - k.X, ez = z - k.Z, gap = r + k.R;
                if (ex * ex + ez * ez < gap * gap) return false;
            }
            return true;
        }
        private static bool MarkOwned(Spot disc)
        {
            // Matches by equal X, Z and R values, so any keep-out disc identical to one of the
            // mark's guards counts as its own.
            foreach (Spot q in MarkOwn) if (q.X == disc.X && q.Z == disc.Z && q.R == disc.R) return true;
            return false;
        }
        // Removes the named component types from a template copy. Returns the count.
        private static int MarkStrip(GameObject root, string[] names)
        {
            int stripped = 0;
            if (root == null || names == null || names.Length == 0) return stripped;
            // Runs the search twice; any matching component still present after the first pass
            // gets a second DestroyImmediate. The count adds one per call.
            for (int pass = 0; pass < 2; pass++)
                foreach (Component c in root.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform) && System.Array.IndexOf(names, c.GetType().Name) >= 0)
                    { UnityEngine.Object.DestroyImmediate(c); stripped++; }
            return stripped;
        }
        // Every mesh wearing an M_Water* material is tagged DoNotBake.
        private static int MarkWater(GameObject root)
        {
            int water = 0;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("M_Water", System.StringComparison.Ordinal))
                    {
                        // Stops at the first water material of each renderer, so a renderer counts
                        // at most once, and one already tagged is not counted.
                        if (r.CompareTag("DoNotBake")) break;
                        r.gameObject.tag = "DoNotBake"; water++;
                        break;
                    }
            return water;
        }
        private static List<FinalAscentSummitScree.Look> MarkTemplates(FinalAscentStartPlot p, string[] names)
        {
            return FinalAscentStartPool.Named(p.Place, names);
        }
        /// <summary>
        /// For each glow, MarkGlowSpot resolves the spot. With CopyFrom set, a copy of the first
        /// template is placed, and any light it carries is reused. If none is there, a light is
        /// added, but only when the template itself had none and the glow budget allows; otherwise
        /// the host is destroyed. Positive tint alpha, intensity and range then override the
        /// light's values.
        /// </summary>
        private static int MarkGlows(FinalAscentStartPlot p, PlateauPlot plot)
        {
            StartGlow[] g = plot.Style.Glows;
            if (g == null) return 0;
            int n = 0, bare = 0, stripped = 0;
            for (int i = 0; i < g.Length; i++)
            {
                StartGlow def = g[i]; if (def == null) continue;
                if (!MarkGlowSpot(plot, def, out Vector3 at)) { Plugin.Log.LogWarning(string.Format("{0} Start glow {1}: spot '{2}' unknown or not placed - skipped.", Tag, i + 1, def.At)); continue; }
                GameObject host = null; BakedVolumeLight guard = null;
                if (!string.IsNullOrEmpty(def.CopyFrom))
                {
                    List<FinalAscentSummitScree.Look> shapes = MarkTemplates(p, new[] { def.CopyFrom });
                    if (shapes.Count > 0)
                    {
                        guard = shapes[0].Source.GetComponentInChildren<BakedVolumeLight>(true);
                        // Counts the template's colliders for the log line.
                        stripped += shapes[0].Source.GetComponentsInChildren<Collider>(true).Length;
                        host = p.Put(shapes[0].Source, MarkGlowName + (i + 1), at, 0f, 0f, Vector3.up, FinalAscentStartPool.NaturalScale(shapes[0]), StartKeep.Glow, false, false, null, "landmarks", 'l');
                    }
                }
                BakedVolumeLight added = host != null ? host.GetComponentInChildren<BakedVolumeLight>(true) : null;
                if (added == null)
                {
                    // The budget is asked only when the template had no light of its own.
                    if (guard != null || !FinalAscentStartBudget.TakeGlow()) { Plugin.Log.LogWarning(string.Format("{0} Start glow {1}: no mark left (cap {2}, or the copy dropped it) - skipped.", Tag, i + 1, 4)); if (host != null) UnityEngine.Object.DestroyImmediate(host); continue; }
                    if (host == null) { host = new GameObject(MarkGlowName + (i + 1)); host.transform.SetParent(p.Group, false); host.transform.position = at; bare++; }
                    added = host.AddComponent<BakedVolumeLight>();
                }
                if (def.Tint.a > 0f) added.color = def.Tint;
                if (def.Intensity > 0f) added.intensity = def.Intensity;
                if (def.Range > 0f) added.radius = def.Range;
                // Prints the position, the colour as 0-255 channels, and intensity and radius in
                // sixteenths. For example, intensity 1.3 records 21.
                p.Print.At('l', at.x); p.Print.At('l', at.y); p.Print.At('l', at.z);
                p.Print.Add('l', Mathf.RoundToInt(added.color.r * 255f)); p.Print.Add('l', Mathf.RoundToInt(added.color.g * 255f)); p.Print.Add('l', Mathf.RoundToInt(added.color.b * 255f));
                p.Print.Add('l', Mathf.RoundToInt(added.intensity * 16f)); p.Print.Add('l', Mathf.RoundToInt(added.radius * 16f));
                n++;
            }
            if (n > 0) Plugin.Log.LogInfo(string.Format("{0} Start glow: {1} mark(s) placed ({2} bare), template colliders removed {3}.", Tag, n, bare, stripped));
            return n;
        }
        private static bool MarkGlowSpot(PlateauPlot plot, StartGlow glow, out Vector3 at)
        {
            at = Vector3.zero;
            // An empty At means "landmark".
            string where = string.IsNullOrEmpty(glow.At) ? "landmark" : glow.At;
            Vector3 c = plot.Anchor; float x, z, ground = float.NaN;
            switch (where) {
                case "anchor": x = c.x + glow.Offset.x; z = c.z + glow.Offset.z; break;
                case "head": z = c.z + glow.Offset.z; x = plot.PathX(z) + glow.Offset.x; break;
                // Midway between 20 past the anchor and 24 short of Zf. For example, anchor z 0
                // and Zf 100 give (20 + 76) / 2 = 48.
                case "mid": z = (c.z + 20f + plot.Zf - 24f) * 0.5f + glow.Offset.z; x = plot.PathX(z) + glow.Offset.x; break;
                case "end": z = plot.Zf + glow.Offset.z; x = plot.PathX(z) + glow.Offset.x; break;
                case "landmark": case "grove":
                    MarkSlot slot = MarkFirst(where == "grove");
                    // Needs the first slot of that kind to have stood; "landmark" is refused while
                    // _markTwin is set.
                    if (slot == null || !slot.Stood || (where == "landmark" && _markTwin)) return false;
                    x = slot.X + glow.Offset.x; z = slot.Z + glow.Offset.z; ground = MarkGround(plot, slot);
                    break;
                default: return false;
            }
            // Spots other than marks sit on the mesh height; Offset.y is added in every case.
            if (float.IsNaN(ground)) { Vector3 n0; ground = plot.MeshHeight(x, z, out n0); }
            at = new Vector3(x, ground + glow.Offset.y, z);
            return true;
        }
        private static MarkSlot MarkFirst(bool grove)
        {
            // Returns the first slot of that kind in plan order, which is copy 0.
            foreach (MarkSlot s in MarkSlots) if (s.Grove == grove) return s;
            return null;
        }
        // Scales the main body's status zones to its placed scale, then caps the spot lights in the
        // glow groups and removes those beyond the cap.
        private static void MarkWake(FinalAscentStartPlot p)
        {
            int zones = 0; float f = 1f;
            foreach (MarkMade m in MarkPlaced)
            {
                if (m.Root == null || !m.Main) continue;
                // The factor is the placed scale over 0.3. For example, scale 0.6 gives 2, which
                // doubles the radii. The logged factor is the last main body's.
                f = m.Scale / 0.3f;
                bool wake = Mathf.Abs(f - 1f) > 0.001f;
                foreach (StatusEmitter em in m.Root.GetComponentsInChildren<StatusEmitter>(true)) { zones++; if (!wake) continue; em.radius *= f; em.outerFade *= f; em.innerFade *= f; }
                // Fields marked respectScale are counted but not resized.
                foreach (StatusField fd in m.Root.GetComponentsInChildren<StatusField>(true)) { zones++; if (wake && !fd.respectScale) fd.radius *= f; }
            }
            if (zones > 0) Plugin.Log.LogInfo(string.Format("{0} Start landmark zones: {1} emitter(s), radius x{2:F2} (scale against vanilla {3:F1}).", Tag, zones, f, 0.3f));
            int placed = 0, inGroup = 0, removed = 0;
            Transform holder = p.Holder;
            // Keeps the first 4 lights found across the groups, in group order, and destroys the
            // rest. inGroup counts kept lights in the first group.
            foreach (string name in MarkGlowGroups)
            {
                Transform gh = holder != null ? holder.Find(name) : null; if (gh == null) continue;
                foreach (BakedVolumeLight b in gh.GetComponentsInChildren<BakedVolumeLight>(true))
                {
                    if (placed < 4) { placed++; if (name == MarkGlowGroups[0]) inGroup++; }
                    else { UnityEngine.Object.DestroyImmediate(b); removed++; }
                }
            }
            if (placed != 0 || removed != 0) Plugin.Log.LogInfo(string.Format("{0} Start glow: {1} mark(s) ({2} in the landmark group)", Tag, placed, inGroup) + (removed > 0 ? string.Format(", {0} over the cap of {1} removed", removed, 4) : "") + ".");
        }

        /// <summary>
        /// Walks the ancestors from the zone's parent up to root, excluding root. A MirageOasis
        /// ancestor returns null, an Oasis ancestor gives "oasis" even over a nearer Onsen, and an
        /// Onsen ancestor gives "onsen" only when no Oasis appears. Names are compared after Plain.
        /// </summary>
        private static string MarkTwinOf(Transform zone, Transform root)
        {
            string zap = null;
            for (Transform t = zone.parent; t != null && t != root; t = t.parent)
            {
                string name = FinalAscentNames.Plain(t.name);
                if (name.StartsWith("MirageOasis", System.StringComparison.Ordinal)) return null;
                if (name.StartsWith("Oasis", System.StringComparison.Ordinal)) zap = "oasis";
                else if (zap == null && name.StartsWith("Onsen", System.StringComparison.Ordinal)) zap = "onsen";
            }
            return zap;
        }

        // Collects active components of one type near the plateau's end as (x, z, r) discs.
        private static void MarkHazards<T>(Transform root, Field f, List<Vector3> into) where T : Component
        {
            foreach (T hazard in root.GetComponentsInChildren<T>(false))
            {
                Vector3 at = hazard.transform.position;
                // Only active components count. They must lie within 60 before to 72 past Zf and
                // between X0 and Right, and each gets radius 6 with z stored in y.
                if (at.z >= f.Zf - 60f && at.z <= f.Zf + 72f && at.x >= f.X0 && at.x <= f.Right)
                    into.Add(new Vector3(at.x, at.z, 6f));
            }
        }
        // Merges (x, z, r) discs into at most 24 enclosing discs, in a stable order.
        private static List<Vector3> MarkMerge(List<Vector3> points)
        {
            // Sorts by x, then z, after scaling by PlanDrop and rounding, so near-equal
            // coordinates compare alike.
            points.Sort((a, b) =>
            {
                int byX = Mathf.RoundToInt(a.x * PlanDrop).CompareTo(Mathf.RoundToInt(b.x * PlanDrop));
                return byX != 0 ? byX : Mathf.RoundToInt(a.y * PlanDrop).CompareTo(Mathf.RoundToInt(b.y * PlanDrop));
            });
            List<Vector3> merged = new List<Vector3>();
            foreach (Vector3 pt in points)
            {
                bool joined = false;
                for (int i = 0; i < merged.Count && !joined; i++)
                {
                    float ex = pt.x - merged[i].x, ez = pt.y - merged[i].y, reach = Mathf.Max(merged[i].z, 7f);
                    // Joins the first disc whose centre is within its radius (at least 7) and
                    // whose enclosing disc would stay at most 24.
                    if (ex * ex + ez * ez <= reach * reach && Enclose(merged[i], pt).z <= 24f)
                    {
                        merged[i] = Enclose(merged[i], pt); joined = true;
                    }
                }
                if (joined) continue;
                // Past 24 discs, a point folds into the disc with the nearest centre, whatever the
                // enclosing size.
                if (merged.Count < 24) { merged.Add(pt); continue; }
                int nearest = 0;
                for (int i = 1; i < merged.Count; i++)
                {
                    float di = new Vector2(pt.x - merged[i].x, pt.y - merged[i].y).sqrMagnitude;
                    float dn = new Vector2(pt.x - merged[nearest].x, pt.y - merged[nearest].y).sqrMagnitude;
                    if (di < dn) nearest = i;
                }
                merged[nearest] = Enclose(merged[nearest], pt);
            }
            // The output is sorted by z first, then x.
            merged.Sort((a, b) =>
            {
                int byZ = Mathf.RoundToInt(a.y * PlanDrop).CompareTo(Mathf.RoundToInt(b.y * PlanDrop));
                return byZ != 0 ? byZ : Mathf.RoundToInt(a.x * PlanDrop).CompareTo(Mathf.RoundToInt(b.x * PlanDrop));
            });
            return merged;
        }
        // The smallest disc holding both discs (x, z, r).
        private static Vector3 Enclose(Vector3 a, Vector3 b)
        {
            Vector2 d = new Vector2(b.x - a.x, b.y - a.y);
            float dist = d.magnitude;
            // If one disc already holds the other, that disc is returned. This also covers
            // coincident centres, so the division below never sees zero.
            if (dist + b.z <= a.z) return a;
            if (dist + a.z <= b.z) return b;
            // For example, (0,0,2) and (10,0,3) give r 7.5 centred at 5.5, spanning -2 to 13.
            float r = (dist + a.z + b.z) * 0.5f;
            Vector2 c = new Vector2(a.x, a.y) + d / dist * (r - a.z);
            return new Vector3(c.x, c.y, r);
        }
        // Reads "o<oasis>,s<onsen>;x,z,r;..." back from the saved tail.
        private static MarkScan MarkReadScan(SortedDictionary<string, string> tail)
        {
            // A missing key returns null silently. Malformed text, including an empty value, more
            // than 24 disc rows, or a bad number, reports the key as unreadable and returns null.
            // For example, "o1,s0;12,40,9" yields Oasis 1, Onsen 0 and one disc (12, 40, 9).
            string text = TailValue(tail, "scan");
            if (text == null) return null;
            try
            {
                string[] rows = text.Split(';');
                string[] head = rows[0].Split(',');
                if (head.Length != 2 || head[0].Length < 2 || head[0][0] != 'o' || head[1].Length < 2 || head[1][0] != 's' || rows.Length - 1 > 24)
                {
                    TailUnreadable("scan"); return null;
                }
                MarkScan scan = new MarkScan { Oasis = Int(head[0].Substring(1)), Onsen = Int(head[1].Substring(1)) };
                for (int i = 1; i < rows.Length; i++)
                {
                    string[] disc = rows[i].Split(',');
                    if (disc.Length != 3) { TailUnreadable("scan"); return null; }
                    scan.Discs.Add(new Vector3(Int(disc[0]), Int(disc[1]), Int(disc[2])));
                }
                return scan;
            }
            catch (FormatException) { TailUnreadable("scan"); return null; }
            catch (OverflowException) { TailUnreadable("scan"); return null; }
        }
    }
}
