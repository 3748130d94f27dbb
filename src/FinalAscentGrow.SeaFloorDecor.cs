/*
 * Dresses the flat shore's sea floor with sunken ruins, urchin nest spawner tiles, tinted seagrass
 * meadows, shrunk-urchin sway, painted garden stones and merged small decor. FlatSeaFloorDecor
 * runs the steps in a fixed order, gathers each step's summary string, hands the built cells and
 * reef renderers to a FinalAscentSeaFloorLook, and activates the floor root last. Placement is
 * repeatable: every random choice comes from FinalAscentSummitScree.Roll on a per-spot seed and a
 * distinct roll index. The print hash is threaded by ref through Print, and tinted grass materials
 * are shared through the FlatTints cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentGrow
    {
        /// <summary>
        /// Collects one mesh-bearing transform per FlatRuinNames entry from under the void root,
        /// inactive ones included. Each planned ruin then copies one of them under the reef, strips
        /// its children, scales it so its largest side is 8 units, tilts it, and buries it so only
        /// its top sticks out above the ground.
        /// </summary>
        static string FlatRuins(FinalAscentShoreFlat.Layout plan, Vector3 o, FlatFloorBuilt fb, ref uint print)
        {
            // An empty plan returns before the void is searched.
            if (plan.Ruins.Count == 0) return "no ruins planned";
            GameObject voidRoot = FinalAscentVoid.Find();
            Transform[] looks = new Transform[FlatRuinNames.Length];
            if (voidRoot != null)
                foreach (Transform t in voidRoot.GetComponentsInChildren<Transform>(true))
                {
                    // Unlisted names give k = -1 and are ignored.
                    int k = Array.IndexOf(FlatRuinNames, FinalAscentNames.Plain(t.name));
                    // The null check keeps the first match per name, and a transform without a
                    // MeshFilter never fills a slot.
                    if (k >= 0 && looks[k] == null && t.GetComponent<MeshFilter>() != null) looks[k] = t;
                }
            int placed = 0;
            List<string> names = new();
            for (int i = 0; i < plan.Ruins.Count; i++)
            {
                FinalAscentShoreFlat.FloorSpot g = plan.Ruins[i];
                // Clamping maps an out-of-range Look onto an end slot. For example, Look 5 with
                // three names uses slot 2, and Look -1 uses slot 0.
                Transform look = looks.Length > 0 ? looks[Mathf.Clamp(g.Look, 0, looks.Length - 1)] : null;
                // If the planned look is empty, this takes the first filled slot instead. When
                // every slot is empty (or no ruin is named), look stays null.
                for (int j = 0; j < looks.Length && looks[Mathf.Clamp(g.Look, 0, looks.Length - 1)] == null && look == null; j++) look = looks[j];
                // The slots never change inside the loop, so a null look here means every slot is
                // empty, and each later ruin would also find nothing.
                if (look == null) break;
                // The copy is named with a 1-based index written in invariant culture, so the
                // first ruin is TFA_Ruin1.
                GameObject ruin = FinalAscentSummitScree.Copy(look.gameObject, fb.Reef, "TFA_Ruin" + (i + 1).ToString(CultureInfo.InvariantCulture));
                // Children are removed from the last index down, so removing one does not shift
                // the indices still to be visited.
                for (int k = ruin.transform.childCount - 1; k >= 0; k--) UnityEngine.Object.DestroyImmediate(ruin.transform.GetChild(k).gameObject);
                ruin.SetActive(true);
                // A copy with no measurable bounds is destroyed and not counted.
                if (!FlatLocalBounds(ruin, out Bounds box)) { UnityEngine.Object.DestroyImmediate(ruin); continue; }
                // The largest bounds side is scaled to 8 units, for example 16 → 0.5 and 2 → 4.
                // The 0.001 floor prevents a division by zero on a flat mesh.
                float scale = 8f / Mathf.Max(0.001f, Mathf.Max(box.size.x, box.size.y, box.size.z));
                uint ph = g.Seed;
                // Roll 3 sets a whole-degree yaw, which is applied first. Roll 1 then tilts the
                // ruin by a whole 8–22 degrees about one of 16 compass axes chosen by roll 2.
                Quaternion rot = Quaternion.AngleAxis(Mathf.Round(Mathf.Lerp(8f, 22f, FinalAscentSummitScree.Roll(ph, 1))), FinalAscentShoreFlat.Compass(Mathf.FloorToInt(FinalAscentSummitScree.Roll(ph, 2) * 16f))) * Quaternion.Euler(0f, Mathf.Round(360f * FinalAscentSummitScree.Roll(ph, 3)), 0f);
                float ground = o.y + FinalAscentShoreFlat.Height(plan, g.X, g.Z);
                // A failed placement or an unmeasurable seated box skips the ruin without counting
                // it.
                if (!FlatPlace(ruin, rot, scale, o, g.X, g.Z, ground, false) || !FlatBounds(ruin, out Bounds seat)) continue;
                float foot = Mathf.Lerp(1.2f, 2.4f, FinalAscentSummitScree.Roll(ph, 4));
                // The offset puts the box top at foot units above the ground. For example, with
                // ground 3, foot 2 and seat.max.y 10, the ruin moves down by 5 and its top ends at
                // 5.
                ruin.transform.position = NadirRound16(ruin.transform.position + Vector3.up * (ground + foot - seat.max.y));
                FlatSolid(ruin);
                placed++; names.Add(FinalAscentNames.Plain(look.name));
                // The print hash takes the position relative to the segment origin, not the world
                // position.
                print = Print(print, ruin.name, ruin.transform.position - o);
            }
            // The missing-void note explains a count of zero when no source meshes could exist.
            return string.Format(CultureInfo.InvariantCulture, "{0} sunken ruin(s) ({1}){2}", placed, string.Join(", ", names), voidRoot == null ? " - no void in the scene" : "");
        }

        /// <summary>
        /// Every variant from FlatVariants gets a tile for every nest. The tile total can therefore
        /// be a multiple of the nest count. A variant with neither an urchin template nor a jelly
        /// template plus wall urchin prefabs is noted as "none".
        /// </summary>
        static string FlatNests(ChainInstance place, FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, List<PropSpawner> plateau, ref uint print)
        {
            if (plan.Nests.Count == 0) return "no urchin nests";
            // This is the floor height the nest windows are measured from, half a unit above the
            // segment origin.
            float floor = o.y + 0.5f;
            int tiles = 0;
            List<string> note = new();
            foreach (string name in FlatVariants(place))
            {
                PropSpawner template = FlatFamilyOf(segment, name, "PlateauProps", "Urchins");
                // Stays null when the variant has its own urchin spawner. In that case the
                // template's own props are kept.
                GameObject[] swap = null;
                if (template == null)
                {
                    template = FlatFamilyOf(segment, name, "PlateauProps", "Jellies");
                    swap = FlatUrchinPrefabs(segment, name);
                    if (template == null || swap == null) { note.Add(name + " none"); continue; }
                }
                int made = 0;
                for (int i = 0; i < plan.Nests.Count; i++)
                {
                    FinalAscentShoreFlat.FloorSpot g = plan.Nests[i];
                    // The default window runs from 2 below the floor to 6.75 above it.
                    float low = floor - 2f, high = floor + 6.25f + 0.5f;
                    // Look 2 gives one urchin. Look 0 gives one, or two with a 40% chance. Any
                    // other look gives two, or three with a 50% chance. All of these use roll 3 of
                    // the nest seed.
                    int count = g.Look == 2 ? 1 : g.Look == 0 ? 1 + (FinalAscentSummitScree.Roll(g.Seed, 3) < 0.4f ? 1 : 0) : 2 + (FinalAscentSummitScree.Roll(g.Seed, 3) < 0.5f ? 1 : 0);
                    if (g.Look == 2)
                    {
                        // For island nests the seed is used as the index into plan.Islands. The
                        // window is then moved to that island's top surface.
                        float surface = o.y + plan.Islands[(int)g.Seed].Top;
                        low = surface - RestOasisCapyLeast - 0.6f; high = surface + 0.4f;
                    }
                    // The tile spans the nest's diameter plus a 0.6 margin on each side, so R = 2
                    // gives 5.2. FlatNestTile returns true in every case, so made ends equal to
                    // the nest count.
                    if (FlatNestTile(place, segment, template, swap, o, g.X, g.Z, 2f * (g.R + 0.6f), count, low, high, plateau, ref print))
                        made++;
                }
                tiles += made;
                note.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1}{2}", name, made, swap != null ? " (jelly tile with wall urchins)" : ""));
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} urchin nest tile(s) for {1} nest(s): {2}", tiles, plan.Nests.Count, string.Join(", ", note));
        }

        /// <summary>
        /// Tries the variant's WallProps/Urchins spawner first, then the Default one. Only prefabs
        /// carrying a CollisionModifier somewhere below them are kept. Returns null when neither
        /// level yields one.
        /// </summary>
        static GameObject[] FlatUrchinPrefabs(Transform segment, string variant)
        {
            foreach (string level in new[] { variant, "Default" })
            {
                PropSpawner wall = FlatFamilyOf(segment, level, "WallProps", "Urchins");
                // The override list replaces the plain props only when overrideProps is set and
                // the list exists. The same rule appears in the sway and grass steps.
                GameObject[] all = wall == null ? null : (wall.overrideProps && wall.overridePropsList != null ? wall.overridePropsList.gameObjects : wall.props);
                List<GameObject> keep = new();
                if (all == null) all = Array.Empty<GameObject>();
                foreach (GameObject prefab in all)
                    if (prefab != null && prefab.GetComponentInChildren<CollisionModifier>(true) != null) keep.Add(prefab);
                if (keep.Count > 0) return keep.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Builds one spawner tile from the template and moves it sideways only, with a zero Y
        /// offset, so its centre lands on origin + (x, z). Rounded offsets and area are used.
        /// Random spawning and chance are disabled so the tile always places its fixed count, and
        /// the template's height and Perlin constraints are replaced by the explicit height window.
        /// </summary>
        static bool FlatNestTile(ChainInstance place, Transform segment, PropSpawner template, GameObject[] swap, Vector3 o, float x, float z, float size, int count, float low, float high, List<PropSpawner> made, ref uint print)
        {
            PropSpawner spawner = MakeTile(place, template, null).GetComponent<PropSpawner>();
            Vector3 at = spawner.transform.position;
            Move(place, spawner.transform, new Vector3(Round16(o.x + x - at.x), 0f, Round16(o.z + z - at.z)), true);
            spawner.area = new Vector2(Round16(size), Round16(size));
            // overrideProps is cleared so the swapped wall urchins are used instead of the jelly
            // template's list.
            if (swap != null) { spawner.overrideProps = false; spawner.props = swap; }
            SetCount(spawner, count);
            spawner.randomSpawns = false;
            spawner.chanceToUseSpawner = 1f;
            // made.Count is read before this tile is added, so the first tile gets 0 and each
            // later tile gets the next index.
            Noise(spawner, made.Count, 0f, 0f);
            spawner.constraints?.RemoveAll(c => c is PSC_Height || c is PSC_Perlin || c is PSC_Perlin3D);
            Window(spawner, low, high);
            spawner.modifiers = spawner.modifiers ?? new List<PropSpawnerMod>();
            // Removing existing shrink and seat modifiers first leaves exactly one
            // FinalAscentFlatUrchinSeat, even if the template already had modifiers of these
            // types.
            spawner.modifiers.RemoveAll(m => m is FinalAscentFlatShrink || m is FinalAscentFlatUrchinSeat);
            spawner.modifiers.Add(new FinalAscentFlatUrchinSeat { Factor = 0.5f });
            // This is needed because the removal above is skipped when constraints is null.
            spawner.constraints = spawner.constraints ?? new List<PropSpawnerConstraint>();
            spawner.constraints.Add(new FinalAscentFlatUrchinGap { Owner = spawner.transform, Share = 1f });
            ShorePaint(segment, template.transform, spawner.transform);
            made.Add(spawner);
            print = Print(print, spawner.name, count, x, z, size);
            return true;
        }

        /// <summary>
        /// Steps run in a fixed order. The grass tint, garden paint and sway passes work on the
        /// existing segment first. FlatBanks outputs the meadow material and templates that later
        /// scatter and finds steps reuse. FlatMergeSmall must run after every step has filled the
        /// small cells and before the cells are registered, because it replaces their children. The
        /// root is activated only at the end.
        /// </summary>
        static string FlatSeaFloorDecor(ChainInstance place, FlatBuilt built)
        {
            FinalAscentShoreFlat.Layout plan = built.Plan;
            Transform segment = built.Segment;
            Vector3 o = place.Root.transform.position;
            // A missing entry leaves fb null. Every step receiving it, and the reef block below,
            // has to handle that.
            FlatFloorKept.TryGetValue(place.Index, out FlatFloorBuilt fb);
            FinalAscentFloorKit.Preload();
            List<string> notes = new();
            notes.Add(FlatGardenPaint(segment, fb));
            notes.Add(FlatTintSeaGrass(place.Root.transform, segment, o));
            notes.Add(FlatUrchinSway(segment));
            Transform root = FinalAscentExitLip.Asleep(segment, FlatFloorName);
            FlatCells cells = new() { Root = root };
            FinalAscentSeaFloorLook floor = root.gameObject.AddComponent<FinalAscentSeaFloorLook>();
            floor.Origin = o;
            // The probe sits at the Z midway between 165 and the basin end. For example, a
            // BasinEnd of 235 gives z = 200.
            floor.Probe = o + new Vector3(0f, 0f, 0.5f * (165f + plan.BasinEnd));
            // Ticks are placed between the heavier placement passes.
            FinalAscentKeepAlive.Tick();
            notes.Add(FlatMeadows(plan, o, segment, cells));
            notes.Add(FlatBanks(plan, o, segment, cells, out Material meadowMat, out List<FinalAscentFloorKit.Template> bankTpls, out List<FinalAscentFloorKit.Template> bedTpls));
            notes.Add(FlatStars(plan, o, cells, fb, meadowMat));
            notes.Add(FlatAnemones(plan, o, cells, fb));
            FinalAscentKeepAlive.Tick();
            notes.Add(FlatScatter(plan, o, cells, meadowMat, bankTpls, bedTpls));
            notes.Add(FlatSoftCorals(plan, o, cells, fb, floor));
            notes.Add(FlatSkulls(place, plan, o, cells));
            notes.Add(FlatDebris(plan, o, cells));
            notes.Add(FlatPools(plan, o, cells, fb, floor));
            FinalAscentKeepAlive.Tick();
            notes.Add(FlatKelpForests(plan, o, cells, meadowMat, floor));
            FinalAscentKeepAlive.Tick();
            notes.Add(FlatFindsDecor(place, plan, o, cells, floor, bankTpls));
            FinalAscentKeepAlive.Tick();
            notes.Add(FlatMergeSmall(cells, floor));
            foreach (Transform cell in cells.Map.Values) floor.AddCell(cell);
            foreach (Transform part in cells.SmallMap.Values) floor.AddSmall(part);
            // Coral filters are registered with their near and far meshes, and those meshes are
            // queued for StripLater. The coral set keeps coral renderers out of the solid list,
            // and every other reef renderer is added as solid.
            if (fb != null && fb.Reef != null)
            {
                HashSet<Renderer> coral = new();
                foreach (FlatCoralBuilt c in fb.Corals)
                    if (c.Filter != null) { floor.AddCoral(c.Filter, c.Near, c.Far, true); floor.StripLater(c.Near); floor.StripLater(c.Far); coral.Add(c.Filter.GetComponent<Renderer>()); }
                foreach (Renderer r in fb.Reef.GetComponentsInChildren<Renderer>(true))
                    if (!coral.Contains(r)) floor.AddSolid(r);
            }
            root.gameObject.SetActive(true);
            return string.Join("; ", notes) + string.Format(CultureInfo.InvariantCulture, " ({0} scenery cells, {1} small)", cells.Map.Count, cells.SmallMap.Count);
        }

        /// <summary>
        /// Within each small cell, children named in FlatMergeNames that have a mesh, a renderer
        /// and no children of their own are pooled per material, one entry per submesh. Each
        /// material pool becomes one unshadowed renderer. A cell with fewer than two usable pieces
        /// is left untouched. Unreadable meshes, or renderers with fewer materials than submeshes,
        /// stay separate and are counted as skipped.
        /// </summary>
        static string FlatMergeSmall(FlatCells cells, FinalAscentSeaFloorLook floor)
        {
            int merged = 0, made = 0, skipped = 0;
            foreach (KeyValuePair<long, Transform> cell in cells.SmallMap)
            {
                Transform parent = cell.Value;
                var pools = new Dictionary<Material, List<CombineInstance>>();
                var order = new List<Material>();
                var absorbed = new List<GameObject>();
                Vector3 base0 = Vector3.zero;
                bool first = true;
                for (int i = 0; i < parent.childCount; i++)
                {
                    Transform child = parent.GetChild(i);
                    MeshFilter filter = child.GetComponent<MeshFilter>();
                    MeshRenderer renderer = child.GetComponent<MeshRenderer>();
                    Mesh sharedMesh = filter != null ? filter.sharedMesh : null;
                    if (!FlatMergeNames.Contains(child.name) || sharedMesh == null || renderer == null || child.childCount > 0) continue;
                    Material[] materials = renderer.sharedMaterials;
                    if (!sharedMesh.isReadable || materials.Length < sharedMesh.subMeshCount) { skipped++; continue; }
                    // The first absorbed child's world position becomes the merged mesh's pivot.
                    if (first) { base0 = child.position; first = false; }
                    // Vertices are baked in world orientation and world scale, offset so base0 is
                    // the origin.
                    Matrix4x4 toBase = Matrix4x4.Translate(-base0) * child.localToWorldMatrix;
                    for (int slot = 0; slot < sharedMesh.subMeshCount; slot++)
                    {
                        Material mat = materials[slot];
                        // A null material slot drops only that submesh. The child is still
                        // absorbed and destroyed below.
                        if (mat == null) continue;
                        if (!pools.TryGetValue(mat, out List<CombineInstance> pool)) { pool = new(); pools[mat] = pool; order.Add(mat); }
                        pool.Add(new CombineInstance { mesh = sharedMesh, subMeshIndex = slot, transform = toBase });
                    }
                    absorbed.Add(child.gameObject);
                }
                // A lone piece gains nothing from merging, so it stays as it is.
                if (absorbed.Count < 2) continue;
                Vector3 scale = parent.lossyScale;
                foreach (Material mat in order)
                {
                    List<CombineInstance> pool = pools[mat];
                    long verts = 0; foreach (CombineInstance c in pool) verts += c.mesh.vertexCount;
                    // A 16-bit index buffer addresses at most 65535 vertices. For example, pools
                    // of 40000 and 30000 vertices total 70000, which switches to 32-bit indices.
                    Mesh combined = new() { name = "TFA_SmallMerged", indexFormat = verts > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                    // The combine merges all pool entries into a single submesh and applies each
                    // entry's baked matrix.
                    combined.CombineMeshes(pool.ToArray(), true, true);
                    combined.RecalculateBounds();
                    floor.StripLater(combined);
                    GameObject piece = new("TFA_SmallMerged");
                    piece.transform.SetParent(parent, false);
                    piece.transform.SetPositionAndRotation(base0, Quaternion.identity);
                    // The inverse of the parent's scale cancels it, so the world-scale vertices
                    // are not scaled twice. A parent scale of 2 gives a local scale of 0.5.
                    piece.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
                    piece.AddComponent<MeshFilter>().sharedMesh = combined;
                    Renderer pr = piece.AddComponent<MeshRenderer>();
                    pr.sharedMaterial = mat;
                    pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    made++;
                }
                // Originals are destroyed only after every merged piece for the cell exists.
                foreach (GameObject piece in absorbed) UnityEngine.Object.DestroyImmediate(piece);
                merged += absorbed.Count;
            }
            return string.Format(CultureInfo.InvariantCulture, "small decor merged: {0} piece(s) into {1} renderer(s), {2} unreadable kept apart", merged, made, skipped);
        }

        /// <summary>
        /// For each spawner's prefabs that carry a CollisionModifier and have a positive scale,
        /// every spawned child is matched to its prefab by plain name, falling back to the first
        /// prefab. A child smaller than its prefab gets the material's _VertexWindAmount multiplied
        /// by the shrink ratio through a property block. The shared material is left unchanged.
        /// </summary>
        static string FlatUrchinSway(Transform segment)
        {
            int touched = 0, parts = 0;
            int wind = Shader.PropertyToID("_VertexWindAmount");
            MaterialPropertyBlock block = new();
            foreach (PropSpawner spawner in segment.GetComponentsInChildren<PropSpawner>(true))
            {
                GameObject[] canon = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
                List<GameObject> plant = new();
                if (canon == null) canon = Array.Empty<GameObject>();
                foreach (GameObject prefab in canon)
                    if (prefab != null && prefab.GetComponentInChildren<CollisionModifier>(true) != null && prefab.transform.localScale.x > 0.0001f) plant.Add(prefab);
                if (plant.Count == 0) continue;
                foreach (Transform born in spawner.transform)
                {
                    GameObject proto = plant.Find(p => FinalAscentNames.Plain(p.name) == FinalAscentNames.Plain(born.name)) ?? plant[0];
                    // For example, a prefab at scale 1.0 and a child at 0.5 give a shrink of 0.5,
                    // which halves the sway.
                    float shrink = born.localScale.x / proto.transform.localScale.x;
                    // Children at 99% size or more, or with a non-positive scale, keep the
                    // material's sway.
                    if (shrink >= 0.99f || shrink <= 0f) continue;
                    bool any = false;
                    foreach (Renderer r in born.GetComponentsInChildren<Renderer>(true))
                    {
                        Material m = r.sharedMaterial;
                        if (m == null || !m.HasProperty(wind)) continue;
                        // Reading the block first keeps any other overrides the renderer already
                        // has. Clearing it afterwards stops this renderer's values from carrying
                        // into the next one.
                        r.GetPropertyBlock(block);
                        block.SetVector(wind, m.GetVector(wind) * shrink);
                        r.SetPropertyBlock(block);
                        block.Clear();
                        touched++;
                        any = true;
                    }
                    if (any) parts++;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} shrunk urchin(s) sway in proportion ({1} renderers)", parts, touched);
        }

        /// <summary>
        /// Takes the material of the first active RockMaterialSwapper whose parents include an
        /// object named FlatRockName. Every material slot of every renderer under the garden stones
        /// is set to it, and FinalAscentPaint.Forget is called for each renderer.
        /// </summary>
        static string FlatGardenPaint(Transform segment, FlatFloorBuilt fb)
        {
            if (fb == null || fb.Stones.Count == 0) return "no garden stones";
            Material beach = null;
            // Passing false searches active swappers only.
            foreach (RockMaterialSwapper swapper in segment.GetComponentsInChildren<RockMaterialSwapper>(false))
            {
                if (swapper.mat == null || swapper.parents == null) continue;
                if (Array.Exists(swapper.parents, p => p != null && p.name == FlatRockName)) { beach = swapper.mat; break; }
            }
            if (beach == null) return "garden stones keep the beach rock look (no live rock painter)";
            int painted = 0;
            foreach (GameObject stone in fb.Stones)
                if (stone != null)
                    foreach (Renderer r in stone.GetComponentsInChildren<Renderer>(true))
                    {
                        Material[] looks = r.sharedMaterials;
                        // sharedMaterials returns a copy of the array, so the edited array has to
                        // be assigned back.
                        for (int i = 0; i < looks.Length; i++) looks[i] = beach;
                        r.sharedMaterials = looks;
                        FinalAscentPaint.Forget(r);
                        painted++;
                    }
            return string.Format(CultureInfo.InvariantCulture, "garden stones painted '{0}' ({1} renderers)", beach.name, painted);
        }

        /// <summary>
        /// Gathers every mesh used by the prefabs of BeachGrass-family spawners. Each renderer
        /// under the place root that draws one of those meshes, with its position below high tide,
        /// gets tinted materials and its shadows turned off.
        /// </summary>
        static string FlatTintSeaGrass(Transform root, Transform segment, Vector3 o)
        {
            HashSet<Mesh> grass = new();
            foreach (PropSpawner spawner in segment.GetComponentsInChildren<PropSpawner>(true))
                if (FlatFamily(spawner.name) == "BeachGrass")
                {
                    GameObject[] canon = spawner.overrideProps && spawner.overridePropsList != null ? spawner.overridePropsList.gameObjects : spawner.props;
                    if (canon == null) canon = Array.Empty<GameObject>();
                    foreach (GameObject prefab in canon)
                        foreach (MeshFilter filter in prefab != null ? prefab.GetComponentsInChildren<MeshFilter>(true) : Array.Empty<MeshFilter>())
                            if (filter.sharedMesh != null) grass.Add(filter.sharedMesh);
                }
            if (grass.Count == 0) return "no beach grass mesh - no sea-green tint";
            // High tide is 13 units above the segment origin. Grass at that height or above is
            // counted as dry and left alone.
            float highTide = o.y + 0.5f + 12.5f;
            int underwater = 0, dry = 0;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || !grass.Contains(filter.sharedMesh)) continue;
                MeshRenderer r = filter.GetComponent<MeshRenderer>();
                if (r == null) continue;
                if (filter.transform.position.y >= highTide) { dry++; continue; }
                r.sharedMaterials = FlatGrassTintedAll(r.sharedMaterials);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                FinalAscentPaint.Forget(r);
                underwater++;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} underwater grass renderer(s) sea-green ({1} grass mesh(es), {2} above high tide stay dry)", underwater, grass.Count, dry);
        }

        /// <summary>
        /// Keeps the plain name up to the first '~'. For example, "BeachGrass~2" becomes
        /// "BeachGrass", and a null plain name becomes "".
        /// </summary>
        static string FlatFamily(string name)
        {
            string n = FinalAscentNames.Plain(name) ?? "";
            int tilde = n.IndexOf('~');
            return tilde < 0 ? n : n[..tilde];
        }

        static Material FlatGrassTinted(Material source)
        {
            // The cache key comes from the source material's instance id. Every renderer sharing a
            // source therefore reuses one tinted copy.
            long key = ((long)source.GetInstanceID() << RestStepTemplates) ^ 401L;
            // A cached copy that has since been destroyed compares equal to null, so a new copy is
            // built.
            if (FlatTints.TryGetValue(key, out Material tinted) && tinted != null) return tinted;
            tinted = new Material(source) { name = source.name + " TFA_SeaGrass" };
            // Uses Rec. 709 luminance weights. Each colour slot is recoloured to the sea-grass
            // colour scaled by its brightness relative to that colour. For example, a slot half as
            // bright as FlatSeaGrass becomes half of FlatSeaGrass.
            float baseLum = 0.2126f * FlatSeaGrass.r + 0.7152f * FlatSeaGrass.g + 0.0722f * FlatSeaGrass.b;
            List<string> found = new();
            foreach (string slot in FlatGrassSlots)
            {
                if (!tinted.HasProperty(slot)) continue;
                Color original = tinted.GetColor(slot);
                float lum = 0.2126f * original.r + 0.7152f * original.g + 0.0722f * original.b;
                Color wanted = FlatSeaGrass * (lum / baseLum);
                wanted.a = original.a;
                // Blending 90% of the way keeps a trace of the original colour. Alpha is copied
                // from the original, unchanged.
                tinted.SetColor(slot, Color.Lerp(original, wanted, 0.9f));
                found.Add(slot);
            }
            foreach (string hue in new[] { "_HueStr", "_HueShiftStr" })
                if (tinted.HasProperty(hue)) tinted.SetFloat(hue, Mathf.Min(tinted.GetFloat(hue), 0.05f));
            FlatTints[key] = tinted;
            Plugin.Log.LogInfo("[FinalAscent] Flat Shore seagrass tint: '" + source.name + "' (" + source.shader.name + ") slots " + (found.Count > 0 ? string.Join("/", found) : "none - stays as is") + ".");
            return tinted;
        }

        static Material[] FlatGrassTintedAll(Material[] looks)
        {
            Material[] tinted = new Material[looks.Length];
            // Null slots stay null, so slot positions still line up with the submeshes.
            for (int i = 0; i < looks.Length; i++) tinted[i] = looks[i] != null ? FlatGrassTinted(looks[i]) : null;
            return tinted;
        }

        /// <summary>
        /// Places seagrass tufts from the Default BeachGrass templates inside each meadow circle.
        /// Each meadow gets one candidate point per 4.84 square units of its area, and at most 220
        /// tufts are placed. For example, R = 10 gives ceil(314.16 / 4.84) = 65 candidates.
        /// </summary>
        static string FlatMeadows(FinalAscentShoreFlat.Layout plan, Vector3 o, Transform segment, FlatCells cells)
        {
            List<FinalAscentFloorKit.Template> prototypes = FinalAscentFloorKit.TemplatesOf(FlatPropsOf(segment, "Default/PlateauProps/BeachGrass"), null);
            if (prototypes.Count == 0 || plan.Meadows.Count == 0) return plan.Meadows.Count == 0 ? "no meadows" : "no beach grass mesh - no meadows";
            Func<float, float, float> height = (x, z) => FinalAscentShoreFlat.Height(plan, x, z);
            float foothold = ShoreSliceKeep;
            int placed = 0;
            for (int m = 0; m < plan.Meadows.Count; m++)
            {
                FinalAscentShoreFlat.FloorSpot spot = plan.Meadows[m];
                int want = Mathf.CeilToInt(Mathf.PI * spot.R * spot.R / 4.84f);
                int tufts = 0;
                for (int i = 0; i < want && tufts < 220; i++)
                {
                    // Mixing the meadow seed with a fixed salt and the candidate index gives every
                    // candidate its own repeatable rolls.
                    uint ph = FinalAscentSummitScree.Mix(spot.Seed, 1510u, (uint)i);
                    float x = spot.X + spot.R * (2f * FinalAscentSummitScree.Roll(ph, 1) - 1f);
                    float z = spot.Z + spot.R * (2f * FinalAscentSummitScree.Roll(ph, 2) - 1f);
                    float dx = x - spot.X, dz = z - spot.Z;
                    float cap = Mathf.Sqrt(dx * dx + dz * dz) / spot.R;
                    float east = FinalAscentExitLip.Signed(x / 7f, z / 7f, spot.Seed);
                    // Candidates are uniform in the bounding square. Points outside the circle or
                    // where the noise is below FlatGreenOutside are dropped. Past the
                    // RestOasisCapyLeast fraction of the radius, the keep chance falls as (1 -
                    // cap) / 0.3, so at cap 0.85 a roll above 0.5 is dropped.
                    if (cap > 1f || east < FlatGreenOutside || (cap > RestOasisCapyLeast && FinalAscentSummitScree.Roll(ph, 3) > (1f - cap) / 0.3f)) continue;
                    float ground = height(x, z);
                    // A tuft is also refused above the foothold height, where the floor is not
                    // free within 0.3 units, or on ground steeper than 0.9.
                    if (ground > foothold || !FinalAscentShoreFlat.FloorFree(plan, x, z, 0.3f, false) || FinalAscentExitLip.Steepness(height, x, z) > 0.9f) continue;
                    FinalAscentFloorKit.Template look = prototypes[Mathf.Min(prototypes.Count - 1, Mathf.FloorToInt(FinalAscentSummitScree.Roll(ph, 4) * prototypes.Count))];
                    Quaternion seat = Quaternion.Euler(8f * FinalAscentSummitScree.Roll(ph, 5) - 4f, 360f * FinalAscentSummitScree.Roll(ph, 6), 8f * FinalAscentSummitScree.Roll(ph, 7) - 4f);
                    // Tufts go into small cells, which makes them candidates for FlatMergeSmall.
                    // Each is sunk 0.05 units and tilted up to 4 degrees on each side.
                    FlatVisual(cells.Small(x, z), "TFA_SeaGrass", look, FlatGrassTintedAll(look.Looks), o + new Vector3(x, ground - 0.05f, z), seat, Mathf.Lerp(0.55f, SpringMoundFoot, FinalAscentSummitScree.Roll(ph, 8)));
                    tufts++;
                }
                placed += tufts;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} meadow(s) of {1} seagrass tufts", plan.Meadows.Count, placed);
        }
    }
}
