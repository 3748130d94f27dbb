/*
 * Places the start camp's landmarks, scattered parts and glow lights, and also handles hazard
 * discs, the saved scan, terrain chunks and a lava apron. MarkPlace grounds each slot with
 * MarkGround, picks a template from a roll seeded by p.Seed, places it, strips listed components
 * and tags water meshes, then calls MarkParts, which checks each candidate with MarkPartFits.
 * Placed objects go into MarkPlaced and slots are flagged Stood. MarkGlowSpot only anchors to
 * stood slots, so glows must run after landmarks. MarkWake then rescales zones on the main
 * landmarks in MarkPlaced and trims glow lights to four.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace TrueFinalAscent
{
    internal static partial class FinalAscentStartCamp
    {
        /// <summary>
        /// Returns how many objects were placed: 1 for the main model, if there is one, plus the
        /// parts. A missing template, a null pick or a budget refusal returns 0 before any parts
        /// are laid.
        /// </summary>
        private static int MarkPlace(FinalAscentStartPlot p, PlateauPlot plot, MarkSlot slot)
        {
            StartLandmark def = slot.Def;
            string line = slot.Grove ? "side grove" : "landmark";
            // A def with no Names has no main model, so only its parts are laid.
            bool planted = def.Names == null || def.Names.Length == 0;
            float level = MarkGround(plot, slot);
            string made = "parts only";
            string size = "";
            int water = 0;
            int stripped = 0;
            if (!planted)
            {
                List<FinalAscentSummitScree.Look> cut = MarkTemplates(p, def.Names);
                if (cut.Count == 0) { Plugin.Log.LogWarning(Tag + " Start " + line + ": no template for " + string.Join("/", def.Names) + " - skipped."); return 0; }
                // The twin offset in pick makes a twin slot roll its own variant from the same
                // template list, and the same seed repeats the same choice.
                uint key = MarkSalt(def, slot.Grove);
                int pick = MarkTwinNear + slot.Copy;
                FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(cut, FinalAscentSummitScree.Mix(p.Seed, key, (uint)pick), true, true);
                if (look == null) return 0;
                // When either bound is set, scale runs from ScaleMin to ScaleMax along the skewed
                // roll. For example, min 1, max 2 and a skewed roll of 0.25 give 1.25. Otherwise
                // the template's natural scale is used.
                float scale = def.ScaleMin > 0f || def.ScaleMax > 0f ? def.ScaleMin + (def.ScaleMax - def.ScaleMin) * StartLayer.Skew(p.Roll(key, pick, 0), def.Pow) : FinalAscentStartPool.NaturalScale(look);
                // Roll 0..1 minus 0.5, times 60, gives a yaw within plus or minus 30 degrees.
                float yaw = (p.Roll(key, pick, 1) - 0.5f) * 60f;
                // Sink is 5% of the scaled height, capped at 2 m. Tall 20 at scale 1.5 sinks 1.5
                // m; Tall 60 at scale 1 would be 3 m and is capped to 2.
                float sink = Mathf.Min(2f, 0.05f * look.Tall * scale);
                GameObject root = p.Put(look.Source, look.Name, new Vector3(slot.X, level - sink, slot.Z), yaw, 0f, Vector3.up, scale, def.Keep, true, true, null, "landmarks", 'l');
                if (root == null) { Plugin.Log.LogWarning(Tag + " Start " + line + " '" + look.Name + "': refused by the budget - skipped."); return 0; }
                stripped = MarkStrip(root, def.Strip);
                water = MarkWater(root);
                // Main marks this as a landmark whose status zones MarkWake rescales.
                MarkPlaced.Add(new MarkMade
                {
                    Root = root,
                    Scale = scale,
                    Main = true
                });
                // Stood is what lets MarkGlowSpot use this slot as a glow anchor.
                slot.Stood = true;
                made = "'" + look.Name + "'";
                size = string.Format(", scale {0:F2}, {1} components stripped, {2} water meshes DoNotBake", scale, stripped, water);
            }
            // Caps the whole slot at 12 objects for a grove and 60 for a landmark; a placed main
            // model takes one of them, leaving 59 parts for a landmark.
            int room = (slot.Grove ? 12 : 60) - (planted ? 0 : 1);
            int layered = MarkParts(p, plot, slot, room);
            // A slot with no main model counts as stood only if at least one part was placed.
            slot.Stood |= planted && layered > 0;
            string rest = slot.Pad != null ? string.Format(", pedestal r {0:F1} +{1:F1}", slot.Pad.Flat, slot.Pad.Rim) + (slot.Pad.CutDepth > 0f ? string.Format(", basin r {0:F1} / {1:F1} m", slot.Pad.CutRadius, slot.Pad.CutDepth) : "") : "";
            Plugin.Log.LogInfo(Tag + string.Format(" Start {0} {1}: {2}at x {3:F1} z {4:F1}, ground ", line, made, slot.Copy == 0 ? "" : "twin ", slot.X, slot.Z) + string.Format("{0:F1}{1}{2}, {3} parts", level, size, rest, layered) + (slot.Fits ? "" : ", no free slot - first roll used") + ".");
            // Adds to the fingerprint: 2 for a grove or 1 for a landmark, then the part count.
            p.Print.Add('l', slot.Grove ? 2 : 1);
            p.Print.Add('l', layered);
            return (planted ? 0 : 1) + layered;
        }

        /// <summary>
        /// Uses the pedestal level when the pad has a flat top and MarkPadLevel returns a number.
        /// Otherwise it takes the mesh height plus the pad's CutDepth.
        /// </summary>
        private static float MarkGround(PlateauPlot plot, MarkSlot slot)
        {
            if (slot.Pad != null && slot.Pad.Flat > 0f)
            {
                float level = MarkPadLevel(plot.F, slot.Pad);
                if (!float.IsNaN(level)) return level;
            }
            Vector3 normal;
            return plot.MeshHeight(slot.X, slot.Z, out normal) + (slot.Pad != null ? slot.Pad.CutDepth : 0f);
        }

        /// <summary>
        /// Walks the layers in order until room objects are placed. Each layer rolls a group size
        /// and a starting direction, then rings its parts around the slot on a 16-way compass. A
        /// part that fails the fit test is skipped and not counted, but its roll index is still
        /// used up.
        /// </summary>
        private static int MarkParts(FinalAscentStartPlot p, PlateauPlot plot, MarkSlot slot, int room)
        {
            StartLayer[] parts = slot.Def.Parts;
            if (parts == null) return 0;
            uint salt = MarkSalt(slot.Def, slot.Grove);
            int made = 0;
            for (int q = 0; q < parts.Length && made < room; q++)
            {
                StartLayer layer = parts[q];
                if (layer == null) continue;
                List<FinalAscentSummitScree.Look> cut = MarkTemplates(p, layer.Names);
                if (cut.Count == 0) continue;
                // A nonzero layer Salt gives that layer its own rolls, independent of the slot's
                // shared key.
                uint key = layer.Salt != 0 ? layer.Salt : salt;
                // Each copy gets a block of 512 roll indices and each layer a block of 64, and
                // part rolls use basis+1+part. That is why count is capped at 63 below, which
                // keeps a layer inside its block.
                int basis = 200 + slot.Copy * 512 + q * 64;
                int span = Mathf.Max(0, layer.GroupMax - layer.GroupMin);
                // Count is GroupMin plus floor(roll*(span+1)), limited to span, then clamped to
                // 1..63. With GroupMin 2, GroupMax 5 and a roll of 0.6: span 3, (int)2.4 = 2, so 4
                // parts.
                int count = Mathf.Min(63, Mathf.Max(1, layer.GroupMin + Mathf.Min(span, (int)(p.Roll(key, basis, 0) * (span + 1)))));
                float reach = layer.GroupReach > 0f ? layer.GroupReach : 6f;
                // The Min keeps the start index at 15 even if the roll is exactly 1.
                int first = Mathf.Min(15, (int)(p.Roll(key, basis, 1) * 16f));
                for (int part = 0; part < count && made < room; part++)
                {
                    int form = basis + 1 + part;
                    // The additions happen before the & 15, so parts are spread evenly around the
                    // compass. With first 3 and count 4, the indices are 3, 7, 11 and 15.
                    Vector2 heading = MarkDir[first + part * 16 / count & 15];
                    float step = reach * (MarkPartNear + 0.33f * p.Roll(key, form, 0));
                    float x = slot.X + heading.x * step, z = slot.Z + heading.y * step;
                    FinalAscentSummitScree.Look look = FinalAscentSummitScree.Pick(cut, FinalAscentSummitScree.Mix(p.Seed, key, (uint)form), true, true);
                    if (look == null) continue;
                    float t = StartLayer.Skew(p.Roll(key, form, 1), layer.Pow);
                    // With HeightMax set, a target height is divided by the template height, which
                    // is floored at 0.01. A 3 m target on a 1.5 m template gives scale 2.
                    // Otherwise scale is interpolated directly.
                    float scale = layer.HeightMax > 0f ? (layer.HeightMin + (layer.HeightMax - layer.HeightMin) * t) / Mathf.Max(look.Tall, 0.01f) : layer.ScaleMin + (layer.ScaleMax - layer.ScaleMin) * t;
                    scale = scale > 0f ? scale : FinalAscentStartPool.NaturalScale(look);
                    bool rock = layer.Kind == "rock";
                    float across = look.Radius * scale;
                    float level;
                    Vector3 normal;
                    // Rocks skip the slope limit and cover skips the fan-sector test.
                    if (!MarkPartFits(plot, slot, x, z, across, rock, layer.Kind == "cover", out level, out normal)) continue;
                    float tilt = 0f;
                    Vector3 axle = Vector3.up;
                    // Non-upright, non-rock models with an UpToNormal value follow the ground
                    // normal. Otherwise a set TiltMax gives a random tilt of plus or minus TiltMax
                    // around a horizontal axis picked from the 16 directions.
                    if (!layer.Upright && !rock && FinalAscentStartPool.UpToNormal(look) > 0f) tilt = plot.NormalTilt(look, normal, out axle);
                    else if (!layer.Upright && layer.TiltMax > 0f)
                    {
                        tilt = (p.Roll(key, form, 3) - 0.5f) * 2f * layer.TiltMax;
                        int bearing = Mathf.Min(15, (int)(p.Roll(key, form, 4) * 16f));
                        Vector2 horizon = MarkDir[bearing];
                        axle = new Vector3(horizon.x, 0f, horizon.y);
                    }
                    // Sinks the part by a rolled fraction, between SinkMin and SinkMax, of its
                    // scaled height.
                    float sink = (layer.SinkMin + (layer.SinkMax - layer.SinkMin) * p.Roll(key, form, 5)) * look.Tall * scale;
                    float pivot = level - sink - (rock ? look.Low * scale : 0f);
                    float yaw = p.Roll(key, form, 2) * 360f;
                    GameObject root = p.Put(look.Source, look.Name, new Vector3(x, pivot, z), yaw, tilt, axle, scale, layer.Keep, layer.Solid, layer.Shadow, layer.Material, "landmarks", 'l');
                    if (root == null) continue;
                    MarkPlaced.Add(new MarkMade
                    {
                        Root = root,
                        Scale = scale,
                        Main = false
                    });
                    made++;
                    // Decor replays with the same mixed seed as the template pick, so it repeats
                    // along with the part.
                    if (layer.Decor != null) FinalAscentStartDecor.Replay(p, root, look.Source, layer.Decor, new Vector3(x, pivot, z), yaw, tilt, axle, Quaternion.identity, scale, FinalAscentSummitScree.Mix(p.Seed, key, (uint)form), 'l', "plant");
                }
            }
            return made;
        }

        /// <summary>
        /// Passes rock and cover as true, so the slope and fan-sector tests are skipped and only
        /// the bounds, hull, anchor, lane and keep-out tests apply.
        /// </summary>
        private static bool MarkPartFits(PlateauPlot plot, MarkSlot slot, float x, float z, float r)
        {
            float level;
            Vector3 normal;
            return MarkPartFits(plot, slot, x, z, r, true, true, out level, out normal);
        }

        private static bool MarkPartFits(PlateauPlot plot, MarkSlot slot, float x, float z, float r, bool rock, bool cover, out float level, out Vector3 normal)
        {
            Field f = plot.F;
            level = 0f; normal = Vector3.up;
            // Needs r+2 m from each side wall, r+4 m beyond Z0 and r m before Zf, on laid ground.
            if (x < f.WallL + r + 2f || x > f.WallR - r - 2f || z < f.Z0 + r + 4f || z > f.Zf - r || !plot.Laid(x, z)) return false;
            // Keeps 6+r m from the hull, measured per part when HullParts exists and otherwise
            // against the hull's bounding rectangle widened by that margin.
            if (plot.HullParts != null ? plot.HullGap(x, z) < 6f + r : x > plot.HullMin.x - 6f - r && x < plot.HullMax.x + 6f + r && z > plot.HullMin.y - 6f - r && z < plot.HullMax.y + 6f + r) return false;
            Vector3 o = f.Anchor;
            float dx = x - o.x, dz = z - o.z;
            // Clears a circle of 24+r m around the field anchor.
            float keep = 24f + r;
            if (dx * dx + dz * dz < keep * keep) return false;
            if (slot.Lane && Mathf.Abs(x - plot.PathX(z)) < 12f + r) return false;
            if (!cover && plot.InFanSector(x, z, r, 26f)) return false;
            level = plot.MeshHeight(x, z, out normal);
            // Rejects ground whose normal has y below 0.8, which is steeper than about 37 degrees.
            if (!rock && normal.y < 0.8f) return false;
            // For footprints wider than 1.5 m, the level drops to the lowest ground sampled within
            // half the radius.
            if (r > 1.5f) level = Mathf.Min(level, plot.Lowest(x, z, 0.5f * r));
            foreach (Spot disc in f.KeepOut)
            {
                // Discs in MarkOwn are skipped; each other keep-out disc blocks the spot when the
                // circles overlap.
                if (MarkOwned(disc)) continue;
                float ex = x - disc.X, ez = z - disc.Z;
                float near = r + disc.R;
                if (ex * ex + ez * ez < near * near) return false;
            }
            return true;
        }

        /// <summary>
        /// Matches by exact float equality of X, Z and R, so only a disc with identical values
        /// counts as owned.
        /// </summary>
        private static bool MarkOwned(Spot disc)
        {
            foreach (Spot own in MarkOwn)
                if (own.X == disc.X && own.Z == disc.Z && own.R == disc.R) return true;
            return false;
        }

        /// <summary>
        /// Matches components by short type name and never removes a Transform. The full scan runs
        /// twice, and a component already destroyed shows up as null and is skipped.
        /// </summary>
        private static int MarkStrip(GameObject root, string[] names)
        {
            int removed = 0;
            if (root == null || names == null || names.Length == 0) return removed;
            for (int pass = 0; pass < 2; pass++)
                foreach (Component comp in root.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null || comp is Transform) continue;
                    if (System.Array.IndexOf(names, comp.GetType().Name) < 0) continue;
                    Object.DestroyImmediate(comp);
                    removed++;
                }
            return removed;
        }

        /// <summary>
        /// Tags each renderer that has an M_Water material as DoNotBake, counting it once.
        /// Renderers that already carry the tag are not counted.
        /// </summary>
        private static int MarkWater(GameObject root)
        {
            int tagged = 0;
            foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null || !mat.name.StartsWith("M_Water", System.StringComparison.Ordinal)) continue;
                    if (r.CompareTag("DoNotBake")) break;
                    r.gameObject.tag = "DoNotBake";
                    tagged++;
                    break;
                }
            return tagged;
        }

        private static List<FinalAscentSummitScree.Look> MarkTemplates(FinalAscentStartPlot p, string[] names)
        {
            return FinalAscentStartPool.Named(p.Place, names);
        }

        /// <summary>
        /// For each glow it resolves the spot and, optionally, places a copy of a template to host
        /// the light. It reuses the copy's BakedVolumeLight or adds a new one within the budget,
        /// applies any overrides, then adds the glow to the fingerprint.
        /// </summary>
        private static int MarkGlows(FinalAscentStartPlot p, PlateauPlot plot)
        {
            StartGlow[] glows = plot.Style.Glows;
            if (glows == null) return 0;
            int made = 0;
            int bare = 0;
            int skirts = 0;
            for (int q = 0; q < glows.Length; q++)
            {
                StartGlow glow = glows[q];
                if (glow == null) continue;
                Vector3 at;
                if (!MarkGlowSpot(plot, glow, out at))
                {
                    Plugin.Log.LogWarning(string.Format("{0} Start glow {1}: spot '{2}' unknown or not placed - skipped.", Tag, q + 1, glow.At));
                    continue;
                }
                GameObject room = null;
                BakedVolumeLight copied = null;
                if (!string.IsNullOrEmpty(glow.CopyFrom))
                {
                    List<FinalAscentSummitScree.Look> looks = MarkTemplates(p, new string[] { glow.CopyFrom });
                    if (looks.Count > 0)
                    {
                        copied = looks[0].Source.GetComponentInChildren<BakedVolumeLight>(true);
                        skirts += looks[0].Source.GetComponentsInChildren<Collider>(true).Length;
                        room = p.Put(looks[0].Source, MarkGlowName + (q + 1), at, 0f, 0f, Vector3.up, FinalAscentStartPool.NaturalScale(looks[0]), StartKeep.WardBase, false, false, null, "landmarks", 'l');
                    }
                }
                BakedVolumeLight own = room != null ? room.GetComponentInChildren<BakedVolumeLight>(true) : null;
                if (own == null)
                {
                    // A new light is added only when the template had no light and the budget
                    // grants one. If the template had a light but the copy lacks it, TakeGlow is
                    // never called and the copy is destroyed.
                    if (copied != null || !FinalAscentStartBudget.TakeGlow())
                    {
                        Plugin.Log.LogWarning(string.Format("{0} Start glow {1}: no mark left (cap {2}, or the copy dropped it) - skipped.", Tag, q + 1, 4));
                        if (room != null) Object.DestroyImmediate(room);
                        continue;
                    }
                    // With no template copy, an empty object is made under p.Group at the spot and
                    // counted as bare.
                    if (room == null)
                    {
                        room = new GameObject(MarkGlowName + (q + 1));
                        room.transform.SetParent(p.Group, false);
                        room.transform.position = at;
                        bare++;
                    }
                    own = room.AddComponent<BakedVolumeLight>();
                }
                // Each override applies only when it is set: tint alpha above zero, or intensity
                // or range above zero. Otherwise the existing value stays.
                if (glow.Tint.a > 0f) own.color = glow.Tint;
                if (glow.Intensity > 0f) own.intensity = glow.Intensity;
                if (glow.Range > 0f) own.radius = glow.Range;
                p.Print.At('l', at.x);
                p.Print.At('l', at.y);
                p.Print.At('l', at.z);
                // Color goes in as 0..255 and intensity and radius in sixteenths. An intensity of
                // 2.5 is added as 40.
                p.Print.Add('l', Mathf.RoundToInt(own.color.r * 255f));
                p.Print.Add('l', Mathf.RoundToInt(own.color.g * 255f));
                p.Print.Add('l', Mathf.RoundToInt(own.color.b * 255f));
                p.Print.Add('l', Mathf.RoundToInt(own.intensity * 16f));
                p.Print.Add('l', Mathf.RoundToInt(own.radius * 16f));
                made++;
            }
            if (made > 0) Plugin.Log.LogInfo(string.Format("{0} Start glow: {1} mark(s) placed ({2} bare), template colliders removed {3}.", Tag, made, bare, skirts));
            return made;
        }

        /// <summary>
        /// At defaults to "landmark". The head, mid and end spots follow the path's X at their Z,
        /// and any unknown name fails.
        /// </summary>
        private static bool MarkGlowSpot(PlateauPlot plot, StartGlow glow, out Vector3 at)
        {
            at = Vector3.zero;
            string mark = string.IsNullOrEmpty(glow.At) ? "landmark" : glow.At;
            Vector3 o = plot.Anchor;
            float x, z; float level = float.NaN;
            switch (mark)
            {
                case "anchor": x = o.x + glow.Offset.x; z = o.z + glow.Offset.z; break;
                case "head": z = o.z + glow.Offset.z; x = plot.PathX(z) + glow.Offset.x; break;
                // Mid is halfway between 20 m past the anchor and 24 m before Zf. An anchor at z 0
                // and Zf 100 give z 48 before the offset.
                case "mid": z = (o.z + 20f + plot.Zf - 24f) * 0.5f + glow.Offset.z; x = plot.PathX(z) + glow.Offset.x; break;
                case "end": z = plot.Zf + glow.Offset.z; x = plot.PathX(z) + glow.Offset.x; break;
                case "landmark":
                case "grove":
                {
                    MarkSlot slot = MarkFirst(mark == "grove");
                    // A landmark spot is refused when _markTwin is set, and either kind needs a
                    // slot that stood.
                    if (slot == null || !slot.Stood || mark == "landmark" && _markTwin) return false;
                    x = slot.X + glow.Offset.x; z = slot.Z + glow.Offset.z; level = MarkGround(plot, slot);
                    break;
                }
                default:
                    return false;
            }
            if (float.IsNaN(level)) { Vector3 normal; level = plot.MeshHeight(x, z, out normal); }
            at = new Vector3(x, level + glow.Offset.y, z);
            return true;
        }

        private static MarkSlot MarkFirst(bool grove)
        {
            foreach (MarkSlot slot in MarkSlots)
                if (slot.Grove == grove) return slot;
            return null;
        }

        /// <summary>
        /// Scales each main landmark's status zones by its scale divided by 0.3, so scale 0.6
        /// doubles them. Ratios within 0.001 of 1 are left alone. The logged ratio is that of the
        /// last main landmark processed.
        /// </summary>
        private static void MarkWake(FinalAscentStartPlot p)
        {
            int emitters = 0;
            float boosted = 1f;
            foreach (MarkMade made in MarkPlaced)
            {
                if (made.Root == null || !made.Main) continue;
                boosted = made.Scale / 0.3f;
                bool boost = Mathf.Abs(boosted - 1f) > 0.001f;
                foreach (StatusEmitter emit in made.Root.GetComponentsInChildren<StatusEmitter>(true))
                {
                    emitters++;
                    if (!boost) continue;
                    emit.radius *= boosted;
                    emit.outerFade *= boosted;
                    emit.innerFade *= boosted;
                }
                foreach (StatusField field in made.Root.GetComponentsInChildren<StatusField>(true))
                {
                    emitters++;
                    // Fields with respectScale set keep their radius.
                    if (boost && !field.respectScale) field.radius *= boosted;
                }
            }
            if (emitters > 0) Plugin.Log.LogInfo(string.Format("{0} Start landmark zones: {1} emitter(s), radius x{2:F2} (scale against vanilla {3:F1}).", Tag, emitters, boosted, 0.3f));
            int made2 = 0, twins = 0, cut = 0;
            Transform holder = p.Holder;
            // Counts lights group by group in MarkGlowGroups order. The first four are kept and
            // every later one is destroyed. Twins counts those kept from the first group.
            foreach (string name in MarkGlowGroups)
            {
                Transform group = holder != null ? holder.Find(name) : null;
                if (group == null) continue;
                foreach (BakedVolumeLight glow in group.GetComponentsInChildren<BakedVolumeLight>(true))
                {
                    if (made2 < 4) { made2++; twins += name == MarkGlowGroups[0] ? 1 : 0; continue; }
                    Object.DestroyImmediate(glow);
                    cut++;
                }
            }
            if (made2 + cut > 0) Plugin.Log.LogInfo(string.Format("{0} Start glow: {1} mark(s) ({2} in the landmark group)", Tag, made2, twins) + (cut > 0 ? string.Format(", {0} over the cap of {1} removed", cut, 4) : "") + ".");
        }

        /// <summary>
        /// Walks the parents from the zone up to, but not including, root. A MirageOasis ancestor
        /// returns null at once. An Oasis ancestor wins over onsen, and onsen is taken only if
        /// nothing has been set yet.
        /// </summary>
        private static string MarkTwinOf(Transform zone, Transform root)
        {
            string twin = null;
            for (Transform t = zone.parent; t != null && t != root; t = t.parent)
            {
                string body = FinalAscentNames.Plain(t.name);
                if (body.StartsWith("MirageOasis", System.StringComparison.Ordinal)) return null;
                if (body.StartsWith("Oasis", System.StringComparison.Ordinal)) twin = "oasis";
                else if (twin == null && body.StartsWith("Onsen", System.StringComparison.Ordinal)) twin = "onsen";
            }
            return twin;
        }

        /// <summary>
        /// Only active objects are scanned. Hits between 60 m before and 72 m past Zf, within
        /// X0..Right, become discs of (x, z, radius 6), with z stored in y.
        /// </summary>
        private static void MarkHazards<T>(Transform root, Field f, List<Vector3> into) where T : Component
        {
            foreach (T hazards in root.GetComponentsInChildren<T>(false))
            {
                Vector3 where = hazards.transform.position;
                if (where.z < f.Zf - 60f || where.z > f.Zf + 72f || where.x < f.X0 || where.x > f.Right) continue;
                into.Add(new Vector3(where.x, where.z, 6f));
            }
        }

        /// <summary>
        /// Sorts on coordinates rounded by PlanDrop so the order repeats. Each point then grows the
        /// first kept disc it lies within max(radius, 7) of, or starts a new disc while fewer than
        /// 24 exist. Extra points beyond that are dropped.
        /// </summary>
        private static List<Vector3> MarkMerge(List<Vector3> points)
        {
            points.Sort(delegate(Vector3 a, Vector3 b)
            {
                int byX = Mathf.RoundToInt(a.x * PlanDrop).CompareTo(Mathf.RoundToInt(b.x * PlanDrop));
                return byX != 0 ? byX : Mathf.RoundToInt(a.y * PlanDrop).CompareTo(Mathf.RoundToInt(b.y * PlanDrop));
            });
            List<Vector3> merged = new List<Vector3>();
            foreach (Vector3 disc in points)
            {
                bool grown = false;
                for (int j = 0; j < merged.Count && !grown; j++)
                {
                    float ex = disc.x - merged[j].x, ey = disc.y - merged[j].y;
                    float need = Mathf.Max(merged[j].z, 7f);
                    if (ex * ex + ey * ey > need * need) continue;
                    float edge = Mathf.Sqrt(ex * ex + ey * ey);
                    // Centers never move; the radius grows to cover the new disc. A disc at
                    // (0,0,6) meeting (5,0,6) is 5 m away, so its radius becomes max(6, 11) = 11.
                    merged[j] = new Vector3(merged[j].x, merged[j].y, Mathf.Max(merged[j].z, edge + disc.z));
                    grown = true;
                }
                if (!grown && merged.Count < 24) merged.Add(disc);
            }
            // The result is ordered by z, held in y, then by x.
            merged.Sort(delegate(Vector3 a, Vector3 b)
            {
                int byZ = Mathf.RoundToInt(a.y * PlanDrop).CompareTo(Mathf.RoundToInt(b.y * PlanDrop));
                return byZ != 0 ? byZ : Mathf.RoundToInt(a.x * PlanDrop).CompareTo(Mathf.RoundToInt(b.x * PlanDrop));
            });
            return merged;
        }

        /// <summary>
        /// Expects "o&lt;n&gt;,s&lt;n&gt;" followed by at most 24 ";x,z,r" triples. Any other
        /// shape, or a parse failure raising FormatException or OverflowException, is reported and
        /// returns null.
        /// </summary>
        private static MarkScan MarkReadScan(SortedDictionary<string, string> tail)
        {
            string text = TailValue(tail, "scan");
            if (text == null) return null;
            try
            {
                string[] lines = text.Split(';');
                string[] head = lines[0].Split(',');
                if (head.Length != 2 || head[0].Length < 2 || head[0][0] != 'o' || head[1].Length < 2 || head[1][0] != 's' || lines.Length - 1 > 24) { TailUnreadable("scan"); return null; }
                MarkScan scan = new MarkScan { Oasis = Int(head[0].Substring(1)), Onsen = Int(head[1].Substring(1)) };
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split(',');
                    if (f.Length != 3) { TailUnreadable("scan"); return null; }
                    scan.Discs.Add(new Vector3(Int(f[0]), Int(f[1]), Int(f[2])));
                }
                return scan;
            }
            catch (System.FormatException) { TailUnreadable("scan"); return null; }
            catch (System.OverflowException) { TailUnreadable("scan"); return null; }
        }

        private static string MarkScanText(Field f)
        {
            if (_markScan == null) return "Start scan: not in the line - doubles rule and hazard discs off.";
            // A negative Oasis or Onsen value means that one was not found.
            string twin = _markScan.Oasis >= 0 && _markScan.Onsen >= 0 ? string.Format("oasis {0} m and onsen {1} m behind the front", _markScan.Oasis, _markScan.Onsen) : _markScan.Oasis >= 0 ? string.Format("oasis {0} m behind the front", _markScan.Oasis) : _markScan.Onsen >= 0 ? string.Format("onsen {0} m behind the front", _markScan.Onsen) : "no oasis or onsen";
            StartLandmark lm = f.Style != null ? f.Style.Landmark : null;
            string keep = _markTwin ? " - landmark replaced by its fallback" : lm != null && lm.Twin != null ? " - landmark kept" : "";
            return string.Format("Start scan: {0} {1}, {2} hazard discs{3}.", f.Kind, twin, _markScan.Discs.Count, keep);
        }

        /// <summary>
        /// Lays the field in Chunk-sized blocks, x outer and z inner, summing what each LayChunk
        /// call made.
        /// </summary>
        private static int Lay(Field f, Form m, Transform holder, Material ground)
        {
            int made = 0;
            for (int x0 = 0; x0 < f.Nx; x0 += Chunk)
                for (int z0 = 0; z0 < f.Nz; z0 += Chunk)
                    made += LayChunk(f, m, holder, ground, x0, z0);
            return made;
        }

        /// <summary>
        /// Finds the lowest top among non-kiln lava renderers that overlap X0..Right and Zf..Zf+60,
        /// skipping lava under hidden parts when FirstDome is true. It then lays a flat collider
        /// quad 0.5 m below that top. Returns an empty string when no lava qualifies.
        /// </summary>
        private static string LavaApron(Field f, GameObject ground, Transform holder, Material look)
        {
            float top = float.NaN, reach = float.NaN;
            bool hide = FinalAscentSolo.FirstDome(f.Plot != null ? f.Plot.Place : null);
            foreach (Lava lava in ground.GetComponentsInChildren<Lava>(true))
            {
                if (hide && FinalAscentSolo.UnderHidden(lava.transform)) continue;
                MeshRenderer skin = lava.isKiln ? null : lava.GetComponentInChildren<MeshRenderer>(true);
                if (skin == null) continue;
                Bounds b = skin.bounds;
                if (b.size.x <= 0f || !Overlaps(b.min.x, b.max.x, b.min.z, b.max.z, f.X0, f.Right, f.Zf, f.Zf + 60f)) continue;
                // For lava with LavaTides, the tide lift is taken off the bounds top and the
                // result is snapped.
                float surface = lava.GetComponent<LavaTides>() != null ? FinalAscentExitLip.Snap(b.max.y - TideLift(lava.transform)) : b.max.y;
                top = float.IsNaN(top) ? surface : Mathf.Min(top, surface);
                // Reach is the smallest min z, so the apron ends 2 m past where the nearest lava
                // starts, but never before Zf.
                reach = float.IsNaN(reach) ? b.min.z : Mathf.Min(reach, b.min.z);
            }
            if (float.IsNaN(top)) return "";
            float y = top - 0.5f;
            float z1 = Mathf.Max(reach + 2f, f.Zf);
            Vector3[] corners = { new Vector3(f.X0, y, f.Z0), new Vector3(f.X0, y, z1), new Vector3(f.Right, y, z1), new Vector3(f.Right, y, f.Z0) };
            Vector2[] uv = new Vector2[corners.Length];
            Vector3[] up = new Vector3[corners.Length];
            // The UVs are world-space XZ times 0.1, so the texture repeats once every 10 m.
            for (int i = 0; i < corners.Length; i++) { uv[i] = new Vector2(corners[i].x, corners[i].z) * 0.1f; up[i] = Vector3.up; }
            Mesh mesh = new Mesh { name = "FA_StartCamp LavaApron" };
            mesh.vertices = corners; mesh.normals = up; mesh.uv = uv;
            // The triangles are wound clockwise seen from above, so Unity treats the upper face as
            // the front.
            mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            mesh.UploadMeshData(false);
            GameObject room = new GameObject(mesh.name) { layer = TerrainLayer };
            room.transform.SetParent(holder, false);
            room.AddComponent<MeshFilter>().sharedMesh = mesh;
            room.AddComponent<MeshRenderer>().sharedMaterial = look;
            room.AddComponent<MeshCollider>().sharedMesh = mesh;
            return string.Format(", lava apron at y {0:F1} up to z {1:F0}", y, z1);
        }
    }
}
