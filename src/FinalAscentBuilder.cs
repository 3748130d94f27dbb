/*
 * Lays out the climb at runtime by moving whole biome roots and keeping their absolute-height data
 * in step with them. Each build should first call ResetOffsets, which restores the pristine
 * Offsets captured on its first call, before PlanClassicRise or the chain code changes them. In
 * chain mode, ProvideRoots must run before ActivateAndOffsetBiomes: it resolves or clones a root
 * for every chain instance, and activation reads those roots. ActivateAndOffsetBiomes moves and
 * enables each planned root and records its campfires. FixAbsoluteHeights then shifts the height
 * constraints and loot tables of the same roots by the same offsets. ShiftFrom and ShiftAfterKiln
 * are later corrections that move roots that are already placed.
 */
using HarmonyLib;
using Photon.Pun;
using Peak.Island;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using TMPro;
using UnityEngine;


namespace TrueFinalAscent
{
    // Assembles the final-ascent chain at runtime: biome roots get their offsets and are
    // activated, chain copies are cloned from the originals, and height constraints and
    // loot tables are moved along with the geometry.
    internal static partial class FinalAscentBuilder
    {
        private const string Tag = "[FinalAscent]";

        internal const float KilnCampfireLift = 0f;
        internal const float GloomLift = -5f;
        internal const float GloomPull = 40f;
        internal const float MesaLift = 20f;

        // One chain of all roots in climb order. Null when the classic chain is built.
        private static List<ChainBlock> _chainRun;
        /// <summary>
        /// Summit cap root. When set, FixAbsoluteHeights shifts it by FinalAscentChain.PeakOffset,
        /// and ShiftAfterKiln moves it along with the roots behind any Kiln that is not the last
        /// slot.
        /// </summary>
        private static GameObject _peakCap;
        /// <summary>
        /// Created lazily by CloneRoot as "FA_Biomes" under the map, and parent of every cloned
        /// root.
        /// </summary>
        private static GameObject _copyHolder;

        private static bool _chainOffsets;   // Chain offsets currently in Offsets
        // Set when a planned rise has changed the offsets of this run.
        private static bool _riseOffsets;
        private static bool _watching;
        private static float _ramEstimate;
        private static bool _ramSoft;
        private static GameObject _mesaBandBottom;
        private static bool _mesaBandBottomDropped;

        private static Transform _wallHolder;
        private const float PeakSink = 0.625f;
        private const float PeakDropMost = 5f;
        private const float EdgeSearch = 160f;
        private const float EdgeRise = 3.125f;
        private const float WallReach = 40f;
        private static Vector3? _measuredSummit;
        private const float MisfitWeight = 8f;
        private const float AfterWindow = 6f;
        private const float MaxMisfit = 0.4f;

        // One pristine copy of the offsets, restored before every run.
        private static Dictionary<Biome.BiomeType, Vector3> _pristineOffsets;
        private static FogSphereOrigin[] _vanillaFogOf;
        private static float[] _vanillaFogSize;
        private const float PeakLower = 3.75f;
        private const float GroundLower = 2.5f;
        private const float SpillTrust = 8f;
        private const float LateHideReach = 4f;

        /// <summary>
        /// Adjusts only heights (deltaZ is 0) and registers the camp at its biome offset plus the
        /// rise. Example: root offset (0, 10, 500) with rise 5 registers (0, 15, 500).
        /// </summary>
        internal static void FollowRaisedCamp(GameObject camp, float rise)
        {
            int shifted = ShiftHeightConstraints(camp, rise);
            int pools = ShiftSpawnPools(camp, 0f, rise);
            FinalAscentWorld.Register(camp.transform, RootOffset(camp.transform) + new Vector3(0f, rise, 0f));
            Plugin.Detail(string.Format("{0}   Camp '{1}': {2} height constraints and {3} loot tables adjusted by ",
                Tag, camp.name, shifted, pools) + rise.ToString("F0", CultureInfo.InvariantCulture) + ".");
        }

        /// <summary>
        /// Walks every option of every BiomeSelector, including inactive ones, so that unselected
        /// alternatives are reached too.
        /// </summary>
        private static void ActivateAndOffsetBiomes(LevelGeneration levelGen)
        {
            BiomeSelector[] selectors = levelGen.GetComponentsInChildren<BiomeSelector>(true);
            Plugin.Log.LogInfo($"{Tag} {selectors.Length} BiomeSelectors found.");

            // The Trim and Apply calls run only in chain mode, and always before any root is
            // positioned or activated below.
            if (_chainRun != null)
            {
                FinalAscentSolo.Trim();
                FinalAscentGrow.Apply();
            }

            for (int i = 0; i < selectors.Length; i++)
            {
                foreach (BiomeSelector.BiomeOption option in selectors[i].Biomes)
                {
                    if (option == null || option.biomeParent == null) continue;
                    GameObject root = option.biomeParent.gameObject;
                    Biome.BiomeType type = option.biomeParent.biomeType;

                    // A type missing from Offsets is switched off so an unplanned option never
                    // shows. A zero offset is still planned and still activated, only not moved.
                    if (!Offsets.TryGetValue(type, out Vector3 offset))
                    {
                        root.SetActive(false);
                        Plugin.Log.LogInfo($"{Tag} {type} stays disabled (not planned yet).");
                        continue;
                    }
                    // A descending block's root is turned into its frame; any other is only offset.
                    ChainInstance down = FinalAscentChain.DownOfRoot(root);
                    // The offset is added to the current position, so running this twice on the
                    // same roots would move them twice.
                    if (down != null) FinalAscentChain.Repose(root.transform, down);
                    else if (offset != Vector3.zero) root.transform.position += offset;
                    root.SetActive(true);
                    Plugin.Log.LogInfo($"{Tag} {type} '{root.name}' active, offset {Fmt(offset)}, position {Fmt(root.transform.position)}.");

                    // Original roots label their markers with the biome type, while copies below
                    // use the root name, because several copies share one type.
                    CollectStageMarkers(root, type.ToString());
                }
            }

            if (_chainRun != null && FinalAscentChain.HasCopies)
            {
                foreach (ChainInstance inst in FinalAscentChain.Instances)
                {
                    // Skips originals (Copy 0, already handled by the selector loop), instances
                    // that borrow another instance's root, and copies whose clone failed.
                    if (inst.Copy == 0 || inst.Owner != inst.Index || inst.Root == null) continue;
                    GameObject root = inst.Root;
                    if (inst.Down) FinalAscentChain.Repose(root.transform, inst);
                    else root.transform.position += inst.Offset;
                    root.SetActive(true);
                    Plugin.Log.LogInfo($"{Tag} {inst.RootType} '{root.name}' (slot {inst.Index + 1}) active, " +
                                       $"offset {Fmt(inst.Offset)}.");
                    CollectStageMarkers(root, root.name);
                }
            }

            // Sorting by z puts the markers in path order. For example, a camp at z 300 comes
            // before one at z 800, whatever order the roots were visited in.
            StageMarkers.Sort((a, b) => a.Value.z.CompareTo(b.Value.z));
        }

        /// <summary>
        /// Must run once per build after the roots are offset, because each call adds the offsets
        /// to the stored values again.
        /// </summary>
        private static void FixAbsoluteHeights(LevelGeneration levelGen)
        {
            foreach (BiomeSelector sel in levelGen.GetComponentsInChildren<BiomeSelector>(true))
            {
                foreach (BiomeSelector.BiomeOption option in sel.Biomes)
                {
                    if (option?.biomeParent == null) continue;
                    // A root with no entry or a zero offset needs no correction and is not
                    // registered.
                    if (!Offsets.TryGetValue(option.biomeParent.biomeType, out Vector3 o) || o == Vector3.zero) continue;
                    GameObject root = option.biomeParent.gameObject;

                    int shifted = ShiftHeightConstraints(root, o.y);
                    int pools = ShiftSpawnPools(root, o.z, o.y);
                    FinalAscentWorld.Register(root.transform, o);
                    Plugin.Detail($"{Tag}   {option.biomeParent.biomeType}: {shifted} height constraints by " +
                                  $"{o.y:F0}, {pools} loot tables by {o.z:F0}, " +
                                  $"world queries back-computed by {Fmt(o)}.");
                }
            }
            // The chain copies are children of their own root with their own offset -- same adjustment, an anchor each.
            if (_chainRun != null && FinalAscentChain.HasCopies)
            {
                foreach (ChainInstance inst in FinalAscentChain.Instances)
                {
                    // Uses the same filter as the activation loop, so exactly the copies that were
                    // moved get their data shifted.
                    if (inst.Copy == 0 || inst.Owner != inst.Index || inst.Root == null) continue;
                    int shifted = ShiftHeightConstraints(inst.Root, inst.Offset.y);
                    int pools = ShiftSpawnPools(inst.Root, inst.Offset.z, inst.Offset.y);
                    FinalAscentWorld.Register(inst.Root.transform, inst.Offset);
                    Plugin.Detail($"{Tag}   {inst.Root.name}: {shifted} height constraints, {pools} loot tables " +
                                  $"by {Fmt(inst.Offset)}.");
                }
            }

            if (_peakCap != null)
            {
                // The cap is not a biome option, so its offset comes from the chain's peak offset
                // instead of Offsets.
                Vector3 o = FinalAscentChain.PeakOffset;
                int shifted = ShiftHeightConstraints(_peakCap, o.y);
                int pools = ShiftSpawnPools(_peakCap, o.z, o.y);
                FinalAscentWorld.Register(_peakCap.transform, o);
                Plugin.Detail($"{Tag}   Summit cap: {shifted} height constraints, {pools} loot tables by {Fmt(o)}.");
            }
        }

        // Height constraints are stored as absolute world heights and are moved by the root's lift.
        // Shared by the classic chain and the copies of the chain mode.
        internal static int ShiftHeightConstraints(GameObject root, float deltaY)
        {
            // Counts shifted bounds, not constraints. One constraint with two finite bounds adds
            // 2.
            int changed = 0;
            foreach (PropSpawner spawner in root.GetComponentsInChildren<PropSpawner>(true))
            {
                if (spawner.constraints == null) continue;
                foreach (PropSpawnerConstraint constraint in spawner.constraints)
                {
                    if (!(constraint is PSC_Height height)) continue;
                    // The first time a constraint object enters SeenHeights, any bound that
                    // FinalAscentNever treats as out of reach is made infinite. From then on it
                    // stays unbounded and is never shifted or counted.
                    if (SeenHeights.Add(height))
                    {
                        if (FinalAscentNever.Below(height.minHeight)) height.minHeight = float.NegativeInfinity;
                        if (FinalAscentNever.Above(height.maxHeight)) height.maxHeight = float.PositiveInfinity;
                    }
                    // Example: minHeight 10 shifted by 20 becomes 30, while an infinite maxHeight
                    // is left as it is.
                    if (!float.IsInfinity(height.minHeight)) { height.minHeight += deltaY; changed++; }
                    if (!float.IsInfinity(height.maxHeight)) { height.maxHeight += deltaY; changed++; }
                }
            }
            return changed;
        }

        // The loot tables move with the world geometry: minimum Z along the path and minimum height by the lift.
        internal static int ShiftSpawnPools(GameObject root, float deltaZ, float deltaY)
        {
            // Counts pool entries. Every non-null entry gets both deltas, even when one of them is
            // zero. Example: minimumZ 100 with deltaZ 400 becomes 500.
            int changed = 0;
            foreach (Spawner spawner in root.GetComponentsInChildren<Spawner>(true))
            {
                if (spawner.heightBasedSpawnPools == null) continue;
                for (int i = 0; i < spawner.heightBasedSpawnPools.Count; i++)
                {
                    var entry = spawner.heightBasedSpawnPools[i];
                    if (entry == null) continue;
                    entry.minimumZ += deltaZ;
                    entry.minimumHeight += deltaY;
                    spawner.heightBasedSpawnPools[i] = entry;
                    changed++;
                }
            }
            return changed;
        }

        // Campfires mark the segment borders
        private static void CollectStageMarkers(GameObject root, string type)
        {
            // Appends to StageMarkers without clearing it. Inactive campfires are included unless
            // chain mode is active.
            Campfire[] fires = root.GetComponentsInChildren<Campfire>(true);
            for (int i = 0; i < fires.Length; i++)
            {
                // Hidden camps are not stages in the chain mode
                if (_chainRun != null && !fires[i].gameObject.activeInHierarchy) continue;
                Vector3 pos = fires[i].transform.position;
                StageMarkers.Add(new KeyValuePair<string, Vector3>(type, pos));
                Plugin.Detail($"{Tag}   Campfire {type} '{fires[i].name}' at {Fmt(pos)}");
            }
        }

        // Finds a biome root by type
        internal static GameObject FindBiomeRoot(LevelGeneration levelGen, Biome.BiomeType type)
        {
            // Returns the first matching root in hierarchy order, including inactive ones, or null
            // when levelGen is null or no option has that type.
            if (levelGen == null) return null;
            foreach (BiomeSelector sel in levelGen.GetComponentsInChildren<BiomeSelector>(true))
            {
                foreach (BiomeSelector.BiomeOption option in sel.Biomes)
                {
                    if (option != null && option.biomeParent != null && option.biomeParent.biomeType == type)
                        return option.biomeParent.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Coroutine. Its first pass gives each owning instance a root and yields one frame after
        /// each clone. Its second pass lets borrowing instances take their owner's root, then fills
        /// in terrain, campfire and head camp members.
        /// </summary>
        private static IEnumerator ProvideRoots(LevelGeneration levelGen)
        {
            MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
            // Caches FindBiomeRoot per type, so each original is looked up once. A missing root is
            // cached as null too.
            var parents = new Dictionary<Biome.BiomeType, GameObject>();
            int copies = 0;
            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                if (inst.Owner != inst.Index) continue;

                // Nadir slots are cloned from the scene's void object even at Copy 0. The flag
                // passed to Prepare is true only for the first slot.
                if (inst.Kind == ChainKind.Nadir)
                {
                    GameObject nadir = FinalAscentVoid.Find();
                    inst.Root = (nadir != null && map != null) ? CloneRoot(nadir, inst.Copy, map) : null;
                    if (inst.Root != null)
                    {
                        FinalAscentNadirBlock.Prepare(inst.Root, inst.Index == 0);
                        copies++;
                    }
                    else
                    {
                        Plugin.Log.LogError($"{Tag} Builder: no void in the scene - the Nadir at slot {inst.Index + 1} is missing.");
                    }
                    // Each clone is followed by exactly one yielded frame, bracketed by the
                    // FinalAscentFrames calls.
                    FinalAscentFrames.Hold();
                    yield return null;
                    FinalAscentFrames.Resume();
                    FinalAscentFrames.Mark();
                    continue;
                }

                GameObject parent;
                if (!parents.TryGetValue(inst.RootType, out parent))
                {
                    parent = FindBiomeRoot(levelGen, inst.RootType);
                    parents[inst.RootType] = parent;
                }
                // Copy 0 uses the original root itself. A copy gets no root if either the original
                // or the map handler is missing.
                if (inst.Copy == 0 || parent == null || map == null)
                {
                    inst.Root = inst.Copy == 0 ? parent : null;
                    continue;
                }
                // The skeleton of the original is cleared once, before its first copy is made.
                if (inst.Copy == 1) ClearSkeleton(parent);
                inst.Root = CloneRoot(parent, inst.Copy, map);
                copies++;
                FinalAscentFrames.Hold();
                yield return null;
                FinalAscentFrames.Resume();
                FinalAscentFrames.Mark();
            }

            foreach (ChainInstance inst in FinalAscentChain.Instances)
            {
                // Owner is an index into Instances. This must follow the first loop, which is
                // where owner roots are set.
                if (inst.Owner != inst.Index) inst.Root = FinalAscentChain.Instances[inst.Owner].Root;
                if (inst.Kind == ChainKind.Nadir)
                {
                    inst.Terrain = inst.Root != null ? FinalAscentNadirBlock.TerrainOf(inst.Root) : null;
                    inst.Campfire = null;
                    continue;
                }

                MapHandler.MapSegment segment = FinalAscentChain.SegmentOf(map, inst.Kind);
                GameObject sourceTerr = FinalAscentSegments.TerrainOf(segment);
                // Kiln and Citadel slots take no campfire of their own from the map segment.
                bool hasOwnCamp = inst.Kind != ChainKind.Kiln && inst.Kind != ChainKind.Citadel;
                GameObject sourceCamp = (hasOwnCamp && segment != null) ? FinalAscentSegments.CampfireOf(segment) : null;

                GameObject sourceRoot;
                parents.TryGetValue(inst.RootType, out sourceRoot);
                // Terrain and campfire belong to the original's hierarchy, so Twin finds the
                // matching object inside the copy.
                inst.Terrain = inst.Copy == 0 ? sourceTerr : Twin(sourceRoot, inst.Root, sourceTerr);
                inst.Campfire = inst.Copy == 0 ? sourceCamp : Twin(sourceRoot, inst.Root, sourceCamp);
                if (FinalAscentChain.IsDome(inst.Kind)) ProvideHeadCamp(inst, map, sourceRoot);
            }

            FinalAscentShoreMid.Prepare();
            FinalAscentCloneDiet.StripGizmos();

            // The count includes Nadir clones as well as biome copies.
            if (copies > 0)
                Plugin.Log.LogInfo($"{Tag} Builder: {copies} root copy(ies) ready under Map/FA_Biomes.");
        }

        /// <summary>
        /// Takes its camp from the segment of the kind that comes before this one. When the slot
        /// shares its root with the previous slot, the camp is expected to be that slot's campfire,
        /// and a mismatch only logs a warning.
        /// </summary>
        private static void ProvideHeadCamp(ChainInstance inst, MapHandler map, GameObject source)
        {
            GameObject sourceUp = FinalAscentSegments.CampfireOf(FinalAscentChain.SegmentOf(map, FinalAscentChain.Before(inst.Kind)));
            inst.HeadCamp = inst.Copy == 0 ? sourceUp : Twin(source, inst.Root, sourceUp);
            if (!FinalAscentChain.SharesRoot(_chainRun, inst.Index)) return;

            GameObject shared = FinalAscentChain.Instances[inst.Index - 1].Campfire;
            if (inst.HeadCamp == shared)
            {
                Plugin.Detail($"{Tag}   Head camp of slot {inst.Index + 1} ({inst.Kind}) is the partner's camp.");
            }
            else
            {
                Plugin.Log.LogWarning($"{Tag} Builder: head camp of slot {inst.Index + 1} ({inst.Kind}) " +
                                      $"'{(inst.HeadCamp != null ? inst.HeadCamp.name : "none")}' differs from the partner's camp '{(shared != null ? shared.name : "none")}'.");
            }
        }

        // Copies a biome root into the holder under the map; the copy is stripped of baked view IDs,
        // singletons and swamp floor meshes, and its noise fields are offset.
        private static GameObject CloneRoot(GameObject source, int copy, MapHandler map)
        {
            var watch = Stopwatch.StartNew();
            // The holder is created once and kept as the map's last child.
            if (_copyHolder == null)
            {
                _copyHolder = new GameObject("FA_Biomes");
                _copyHolder.transform.SetParent(map.transform, false);
                _copyHolder.transform.SetAsLastSibling();
            }

            // The clone is instantiated under this inactive holder, so in Unity none of its
            // components run Awake or OnEnable before the stripping below.
            var rebirthHolder = new GameObject("FA_RootBirth");
            rebirthHolder.SetActive(false);
            // The source's grass is emptied before copying and restored right after, and the saved
            // data is then used to strip the clone.
            var grass = FinalAscentCloneDiet.EmptyGrass(source);
            // worldPositionStays is true, so the clone keeps the source's world position and
            // rotation.
            GameObject clone = UnityEngine.Object.Instantiate(source, rebirthHolder.transform, true);
            FinalAscentCloneDiet.RestoreGrass(grass);
            FinalAscentCloneDiet.StripGrass(clone, grass);
            // The clone itself is deactivated so it stays hidden once it is moved under the active
            // holder, until ActivateAndOffsetBiomes enables it.
            clone.SetActive(false);
            FinalAscentNames.Unbrand(clone);
            clone.name = FinalAscentChain.CloneName(source.name, copy);

            int ids = 0;
            foreach (PhotonView pv in clone.GetComponentsInChildren<PhotonView>(true))
            {
                // Zeroing the scene view ID stops a copy from reusing the original's IDs. Entries
                // that are already 0 are not counted.
                if (pv.sceneViewId == 0) continue;
                pv.sceneViewId = 0;
                ids++;
            }
            int singletons = 0;
            foreach (PeakHandler ph in clone.GetComponentsInChildren<PeakHandler>(true))
            {
                ph.gameObject.SetActive(false);
                // DestroyImmediate removes the component now, before the clone is reparented,
                // instead of at the end of the frame.
                UnityEngine.Object.DestroyImmediate(ph);
                singletons++;
            }

            var destructors = new List<Component>();
            destructors.AddRange(clone.GetComponentsInChildren<Peak.StatueSpawnRandomizationStep>(true));
            destructors.AddRange(clone.GetComponentsInChildren<MushroomManager>(true));
            destructors.AddRange(clone.GetComponentsInChildren<Peak.Island.GloomVoiceConfuser>(true));
            foreach (Component c in destructors)
            {
                UnityEngine.Object.DestroyImmediate(c);
                singletons++;
            }

            int meshes = 0;
            foreach (var hm in clone.GetComponentsInChildren<HeightmapMesh>(true))
            {
                MeshFilter mf = hm.GetComponent<MeshFilter>();
                if (mf == null) continue;
                mf.sharedMesh = null;
                meshes++;
            }

            // Takes the low 10 bits of the name hash (0 to 1023) and adds 97 per copy. Example:
            // hash bits 100 and copy 2 give 73.1 + 194 = 267.1.
            float offset = (FinalAscentGeneration.StableHash(clone.name) & 1023) * 0.731f + 97f * copy;
            int noiseFields = 0;
            foreach (PropSpawner spawner in clone.GetComponentsInChildren<PropSpawner>(true))
            {
                if (spawner.constraints == null) continue;
                foreach (PropSpawnerConstraint constraint in spawner.constraints)
                {
                    // Only PSC_Perlin and PSC_Perlin3D are offset. Other constraints keep the
                    // original's values.
                    if (constraint is PSC_Perlin perlin)
                    {
                        perlin.perlinOffset += offset;
                        noiseFields++;
                    }
                    else if (constraint is PSC_Perlin3D p3)
                    {
                        p3.perlinOffset += offset;
                        noiseFields++;
                    }
                }
            }

            // The clone must be reparented before the temporary holder is destroyed, or it would
            // be destroyed along with the holder.
            clone.transform.SetParent(_copyHolder.transform, true);
            clone.transform.SetAsLastSibling();
            UnityEngine.Object.DestroyImmediate(rebirthHolder);

            Plugin.Log.LogInfo($"{Tag} Builder: copy '{clone.name}' of '{source.name}': " +
                               $"{clone.GetComponentsInChildren<Transform>(true).Length} objects, " +
                               $"{ids} baked view IDs removed, {singletons} singletons removed, " +
                               $"{noiseFields} noise fields offset, " +
                               (meshes > 0 ? $"{meshes} swamp floor mesh(es) reset, " : "") +
                               $"{watch.Elapsed.TotalSeconds:F2}s.");
            return clone;
        }

        // Clears the generation steps of an original root before it is copied.
        private static void ClearSkeleton(GameObject source)
        {
            var watch = Stopwatch.StartNew();
            int total = 0, errors = 0;
            foreach (LevelGenStep step in source.GetComponentsInChildren<LevelGenStep>(true))
            {
                if (step == null) continue;
                try
                {
                    step.Clear();
                    total++;
                }
                catch (Exception e)
                {
                    if (++errors <= 3) Plugin.Log.LogWarning($"{Tag}   '{step.name}' could not be cleared: {e.Message}");
                }
            }
            Plugin.Log.LogInfo($"{Tag} Builder: skeleton of '{source.name}' cleared ({total} steps, " +
                               $"{watch.Elapsed.TotalSeconds:F2}s).");
        }

        // Finds the counterpart of a member of the source root in a copy, following the sibling path.
        internal static GameObject Twin(GameObject sourceRoot, GameObject cloneRoot, GameObject member)
        {
            // Replays the member's sibling-index path from the copy's root, so it relies on the
            // copy keeping the original's child order.
            if (sourceRoot == null || cloneRoot == null || member == null) return null;
            // In Unity, IsChildOf is also true for the root itself. Its path is empty and the
            // copy's root is returned.
            if (!member.transform.IsChildOf(sourceRoot.transform))
            {
                Plugin.Log.LogError($"{Tag} Builder: '{member.name}' is not in '{sourceRoot.name}' - the copy has no counterpart.");
                return null;
            }
            var path = new List<int>();
            // The path is built from the member upward. Example: a member that is child 2 of the
            // root's child 0 gives [2, 0], which is replayed as GetChild(0) and then GetChild(2).
            for (Transform t = member.transform; t != sourceRoot.transform; t = t.parent)
                path.Add(t.GetSiblingIndex());
            Transform c = cloneRoot.transform;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                // A child index beyond the copy's child count means the copy's hierarchy differs,
                // so null is returned.
                if (path[i] >= c.childCount)
                {
                    Plugin.Log.LogError($"{Tag} Builder: path to '{member.name}' breaks in '{cloneRoot.name}'.");
                    return null;
                }
                c = c.GetChild(path[i]);
            }
            return c.gameObject;
        }

        // The offset of the biome root a member belongs to.
        internal static Vector3 RootOffset(Transform member)
        {
            // Uses the nearest Biome ancestor, including inactive ones. A member outside any biome
            // gets a zero offset.
            Biome biome = member != null ? member.GetComponentInParent<Biome>(true) : null;
            if (biome == null) return Vector3.zero;

            // In chain mode, a root's own chain offset takes precedence over the shared per-type
            // entry, because copies share a type.
            if (_chainRun != null && FinalAscentChain.TryOffsetOfRoot(biome.gameObject, out Vector3 chain))
                return chain;

            return Offsets.TryGetValue(biome.biomeType, out Vector3 o) ? o : Vector3.zero;
        }

        // Every offset that currently applies (classic offsets + chain).
        internal static IEnumerable<Vector3> AllOffsets()
        {
            // Lazy iterator that can yield duplicates and zeros. Changing Offsets while it is
            // being enumerated throws.
            foreach (Vector3 o in Offsets.Values)
                yield return o;
            if (_chainRun != null)
            {
                foreach (ChainInstance inst in FinalAscentChain.Instances)
                    yield return inst.Offset;
            }
        }

        private static void ResetOffsets()
        {
            // The first call only snapshots the current Offsets, so it must run before anything
            // changes them.
            if (_pristineOffsets == null)
            {
                _pristineOffsets = new Dictionary<Biome.BiomeType, Vector3>(Offsets);
                return;
            }
            if (_chainOffsets)
            {
                _chainOffsets = false;
                // Offsets is cleared first, so keys that exist only because of the chain are
                // removed as well as overwritten.
                Offsets.Clear();
                foreach (KeyValuePair<Biome.BiomeType, Vector3> kv in _pristineOffsets) Offsets[kv.Key] = kv.Value;
                Plugin.Log.LogInfo($"{Tag} Offsets of the previous Builder chain discarded - pristine state restored.");
                return;
            }
            if (_riseOffsets)
            {
                // One measured rise cannot leak into an unrelated later run.
                _riseOffsets = false;
                // Only the pristine keys are overwritten here. Any other keys are kept.
                foreach (KeyValuePair<Biome.BiomeType, Vector3> kv in _pristineOffsets) Offsets[kv.Key] = kv.Value;
                Plugin.Log.LogInfo($"{Tag} Raise of the previous run discarded - pristine state of the offsets restored.");
                return;
            }
            // Plain path: restores every pristine value and logs only the entries that differed.
            var restored = new List<string>();
            foreach (KeyValuePair<Biome.BiomeType, Vector3> kv in _pristineOffsets)
            {
                if (Offsets.TryGetValue(kv.Key, out Vector3 cur) && cur != kv.Value)
                    restored.Add($"{kv.Key} {Fmt(cur)} -> {Fmt(kv.Value)}");
                Offsets[kv.Key] = kv.Value;
            }
            if (restored.Count > 0)
                Plugin.Log.LogInfo($"{Tag} Offsets reset to the pristine state - the previous build " +
                                   $"had {restored.Count} re-measured: {string.Join(", ", restored)}.");
        }

        /// <summary>
        /// Adds each type's classic lift to the types that Offsets already contains, and sets
        /// _riseOffsets so the next reset undoes it.
        /// </summary>
        private static void PlanClassicRise()
        {
            var lifted = new List<string>();
            foreach (Biome.BiomeType t in new[] { Biome.BiomeType.Desert, Biome.BiomeType.Jungle, Biome.BiomeType.Arctic,
                                                  Biome.BiomeType.Caldera, Biome.BiomeType.Citadel, Biome.BiomeType.Mesa,
                                                  Biome.BiomeType.Nadir })
            {
                int rise = FinalAscentModBiomes.ClassicLiftOf(t);
                if (rise == 0 || !Offsets.ContainsKey(t)) continue;

                Offsets[t] += new Vector3(0f, rise, 0f);
                // The "+0;-0" format writes 20 as "+20" and -5 as "-5".
                lifted.Add(t + " " + rise.ToString("+0;-0", CultureInfo.InvariantCulture));
            }
            _riseOffsets = lifted.Count > 0;
            Plugin.Log.LogInfo($"{Tag} Raise planned: " +
                               (lifted.Count > 0 ? string.Join(", ", lifted) : "camps only") + ".");
        }

        // Moves the given biome and all biomes after it in climb order by the shift.
        internal static void ShiftFrom(Biome.BiomeType from, Vector3 shift)
        {
            // Does nothing if no LevelGeneration exists in the scene.
            LevelGeneration levelGen = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
            if (levelGen == null) return;

            Biome.BiomeType[] order = { Biome.BiomeType.Desert, Biome.BiomeType.Jungle, Biome.BiomeType.Arctic,
                                        Biome.BiomeType.Caldera, Biome.BiomeType.Citadel, Biome.BiomeType.Mesa,
                                        Biome.BiomeType.Nadir };
            int start = Array.IndexOf(order, from);
            // Caldera is refused before the order lookup, even though it appears in the order.
            if (from == Biome.BiomeType.Caldera)
            {
                Plugin.Log.LogWarning($"{Tag} The Caldera block stays where it is - it hangs on the calibrated summit campfire. Adjust Gloom instead.");
                return;
            }
            if (start < 0)
            {
                Plugin.Log.LogWarning($"{Tag} {from} cannot be moved (Shore and Tropics are fixed).");
                return;
            }

            var moving = new List<Biome.BiomeType>();
            // Example: starting from Arctic moves Arctic, Caldera, Citadel, Mesa and Nadir
            // together.
            for (int i = start; i < order.Length; i++) moving.Add(order[i]);
            ShiftRoots(levelGen, moving, null, shift);

            string state = "";
            foreach (Biome.BiomeType t in order)
                state = state + (state.Length > 0 ? "  " : "") + t + "=" + (Offsets.TryGetValue(t, out Vector3 o) ? Fmt(o) : "-");
            Plugin.Log.LogInfo($"{Tag} Offset from {from} changed by {Fmt(shift)}. State: {state}");
        }

        // Moves every chain root behind the Kiln at the given slot, and the summit cap unless the Kiln is last.
        private static void ShiftAfterKiln(int kiln, Vector3 shift)
        {
            var roots = new List<Transform>();
            var names = new List<string>();
            foreach (GameObject root in FinalAscentChain.RootsAfter(kiln))
            {
                roots.Add(root.transform);
                names.Add(root.name);
            }
            // Relies on _chainRun being set. The cap moves only if at least one slot follows this
            // Kiln.
            bool withCap = _peakCap != null && kiln < _chainRun.Count - 1;
            if (withCap) roots.Add(_peakCap.transform);

            // The roots are gathered before the chain offsets change. The offsets are then
            // mirrored into Offsets before the transforms and zones are moved.
            FinalAscentChain.FollowKiln(kiln, shift);
            FinalAscentChain.MirrorInto(Offsets);
            MoveRoots(roots, shift);
            FinalAscentZones.Realign();
            Plugin.Log.LogInfo($"{Tag} Builder: behind the Kiln at slot {kiln + 1} adjusted by {Fmt(shift)}: {string.Join(", ", names)}" +
                               (withCap ? " incl. summit cap." : "."));
        }

        private static void ShiftRoots(LevelGeneration levelGen, List<Biome.BiomeType> moving, Transform extra, Vector3 shift)
        {
            var roots = new List<Transform>();
            foreach (Biome.BiomeType t in moving)
            {
                // Each type's offset changes even if it has no entry to move. Nadir and Mesa roots
                // are not moved here, only their offsets change.
                if (Offsets.ContainsKey(t)) Offsets[t] += shift;
                switch (t)
                {
                    case Biome.BiomeType.Nadir:
                    case Biome.BiomeType.Mesa:
                        break;
                    default:
                        GameObject root = FindBiomeRoot(levelGen, t);
                        if (root != null) roots.Add(root.transform);
                        break;
                }
            }
            if (extra != null) roots.Add(extra);
            MoveRoots(roots, shift);
        }
    }
}
