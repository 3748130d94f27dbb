/*
 * Runs the map's generation config steps and then builds and populates the mountain, writing
 * diagnostic logs along the way. RunGeneration is a coroutine that applies the setup and runs each
 * config step, skipping steps owned by the Void and giving copies their own random seed. It then
 * logs the beach prefabs and surface, builds the Nadir pieces and puts them and the network
 * objects to sleep, drives the generation loop, wakes everything again and finishes the scene.
 * Summit handling keeps one PeakHandler and can move it under an FA_PeakCap object kept in
 * _peakCap; SnapPeakCap and MoveCap later shift that cap. The shifts keep the chain peak offset,
 * Offsets, height constraints, spawn pools and the world registry in step, and MoveCap needs
 * _peakCap already set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Zorro.Core;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Final Ascent generation: runs the LevelGeneration config steps, builds the Void and the
// chain, populates the mountain and places the summit.
internal static partial class FinalAscentBuilder
{
    /// <summary>
    /// Counts how often each prefab name appears across all PropSpawners under Beach_Segment,
    /// inactive ones included, and logs the 25 most frequent. It then runs the two rock reports. A
    /// prefab listed twice in one spawner and once in another counts 3.
    /// </summary>
    private static void ReportBeachPrefabs(LevelGeneration levelGen)
    {
        Transform beach = DeepFindPublic(levelGen.transform, "Beach_Segment");
        if (beach == null) return;
        Dictionary<string, int> counts = new Dictionary<string, int>();
        int spawners = 0;
        foreach (PropSpawner spawner in beach.GetComponentsInChildren<PropSpawner>(true))
        {
            if (spawner == null) continue;
            spawners++;
            // The override list is used only when overrideProps is set and the list exists;
            // otherwise the spawner's own props array is read.
            GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects : spawner.props;
            if (props == null) continue;
            foreach (GameObject prefab in props)
            {
                if (prefab == null) continue;
                // TryGetValue leaves num at 0 for an unseen name, so the first sighting stores 1.
                counts.TryGetValue(prefab.name, out int num);
                counts[prefab.name] = num + 1;
            }
        }
        List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(counts);
        // Descending by count; List.Sort is not stable, so names with equal counts come out in no
        // fixed order.
        list.Sort((x, y) => y.Value.CompareTo(x.Value));
        Plugin.Log.LogInfo($"{Tag} Beach: {spawners} spawners, {counts.Count} distinct prefabs:");
        // The header already reported the full distinct count; only the top 25 are listed.
        for (int i = 0; i < list.Count && i < 25; i++)
            Plugin.Log.LogInfo($"{Tag}   {list[i].Value,4}x  {list[i].Key}");
        ReportRockPrefabs(beach);
        ReportRockMods(beach);
    }

    // For each beach rock prefab the materials of its renderers.
    private static void ReportRockPrefabs(Transform beach)
    {
        // Maps each prefab name to its distinct material names. The first spawner that lists a
        // prefab decides its entry, and later duplicates are skipped.
        Dictionary<string, string> names = new Dictionary<string, string>();
        foreach (PropSpawner spawner in beach.GetComponentsInChildren<PropSpawner>(true))
        {
            if (spawner == null) continue;
            // The name filter is a case-sensitive substring test, so a spawner named, for example,
            // "SmallRock" matches twice but is read once.
            if (!(spawner.name.Contains("Rock") || spawner.name.Contains("Small") ||
                  spawner.name.Contains("Medium") || spawner.name.Contains("Foundation"))) continue;
            GameObject[] props = spawner.overrideProps && spawner.overridePropsList != null
                ? spawner.overridePropsList.gameObjects : spawner.props;
            if (props == null) continue;
            foreach (GameObject prefab in props)
            {
                if (prefab == null || names.ContainsKey(prefab.name)) continue;
                List<string> mats = new List<string>();
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        // Empty material slots are still listed, under a placeholder name, so
                        // missing materials show up in the log.
                        string name = material != null ? material.name : "(keins)";
                        if (!mats.Contains(name)) mats.Add(name);
                    }
                // A prefab with no renderers, or only renderers without material slots, gets a
                // placeholder instead of an empty string.
                names[prefab.name] = mats.Count > 0 ? string.Join(", ", mats) : "(keine)";
            }
        }
        Plugin.Log.LogInfo($"{Tag} What the beach's rock prefabs contain:");
        foreach (KeyValuePair<string, string> item in names)
            Plugin.Log.LogInfo($"{Tag}   {item.Key}: {item.Value}");
    }

    // The material usage of the beach surface (ground and wall), most used first.
    private static void ReportBeachSurface(LevelGeneration levelGen, string when)
    {
        Transform beach = DeepFindPublic(levelGen.transform, "Beach_Segment");
        if (beach == null) return;
        Plugin.Log.LogInfo($"{Tag} Beach surface, {when}:");
        foreach (string layer in new[] { "Ground", "Wall" })
        {
            // Transform.Find with a plain name looks only at direct children of the beach, not
            // deeper descendants.
            Transform part = beach.Find(layer);
            if (part == null)
            {
                Plugin.Log.LogInfo($"{Tag}   {layer}: not present");
                continue;
            }
            // Counts material slots rather than renderers: one material used by three renderers
            // counts 3, and a renderer using it in two slots adds 2.
            Dictionary<string, int> mats = new Dictionary<string, int>();
            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                {
                    string name = material != null ? material.name : "(keins)";
                    mats.TryGetValue(name, out int num);
                    mats[name] = num + 1;
                }
            List<KeyValuePair<string, int>> sorted = new List<KeyValuePair<string, int>>(mats);
            sorted.Sort((x, y) => y.Value.CompareTo(x.Value));
            string text = "";
            // Only the six most used materials are joined, as in "12x A, 4x B".
            for (int i = 0; i < sorted.Count && i < 6; i++)
                text += (text.Length > 0 ? ", " : "") + sorted[i].Value + "x " + sorted[i].Key;
            Plugin.Log.LogInfo($"{Tag}   {layer}: {text}");
        }
    }

    // Modifiers of the beach spawners, with their material fields.
    private static void ReportRockMods(Transform beach)
    {
        Plugin.Log.LogInfo($"{Tag} Modifiers on the beach spawners:");
        // All beach spawners are visited here, not only the rock-named ones that ReportRockPrefabs
        // filters on.
        foreach (PropSpawner spawner in beach.GetComponentsInChildren<PropSpawner>(true))
        {
            if (spawner == null || spawner.modifiers == null || spawner.modifiers.Count == 0) continue;
            List<string> parts = new List<string>();
            foreach (PropSpawnerMod mod in spawner.modifiers)
            {
                if (mod == null) continue;
                string text = mod.GetType().Name;
                List<string> fields = new List<string>();
                // Reflection sees only public instance fields. Only fields typed exactly Material
                // or Material[] are printed; private fields, properties and subclasses of Material
                // are not.
                foreach (FieldInfo fi in mod.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (fi.FieldType == typeof(Material))
                    {
                        Material m = fi.GetValue(mod) as Material;
                        fields.Add(fi.Name + "=" + (m != null ? m.name : "null"));
                    }
                    else if (fi.FieldType == typeof(Material[]))
                    {
                        Material[] ms = fi.GetValue(mod) as Material[];
                        List<string> names = new List<string>();
                        if (ms != null) foreach (Material m in ms) names.Add(m != null ? m.name : "null");
                        fields.Add(fi.Name + "=[" + string.Join("/", names) + "]");
                    }
                }
                // A modifier without material fields is logged by its type name alone; with fields
                // it reads like "Mod(a=X, b=[Y/null])".
                if (fields.Count > 0) text += "(" + string.Join(", ", fields) + ")";
                parts.Add(text);
            }
            string path = spawner.name;
            // Builds the path from the spawner up to, but not including, the beach, so spawners
            // with the same name in different groups can be told apart.
            for (Transform t = spawner.transform.parent; t != null && t != beach; t = t.parent)
                path = t.name + "/" + path;
            // Parts can be empty when every modifier entry is null, and then nothing is logged for
            // that spawner.
            if (parts.Count > 0)
                Plugin.Log.LogInfo($"{Tag}   {path}: {string.Join(" | ", parts)}");
        }
    }

    /// <summary>
    /// Coroutine: each yield hands a frame back to Unity, so building and populating spread over
    /// several frames.
    /// </summary>
    private static IEnumerator RunGeneration(LevelGeneration levelGen)
    {
        // Final Ascent map configuration in place BEFORE the steps run.
        FinalAscentSetup.Apply(levelGen);
        // The paint snapshot is taken after the setup is applied and before any config step
        // changes the scene.
        FinalAscentPaint.Snapshot();

        // Without the includeInactive argument, steps on inactive objects are neither returned nor
        // run.
        IGenConfigStep[] steps = levelGen.GetComponentsInChildren<IGenConfigStep>();
        for (int i = 0; i < steps.Length; i++)
        {
            IGenConfigStep step = steps[i];
            // A step that is not a Component has no GameObject name, so it is logged as "?".
            string cfgName = step is Component c ? c.gameObject.name : "?";
            // Steps of the Void are skipped: it is not built.
            if (step is Component cc && FinalAscentVoid.Owns(cc.transform))
            {
                Plugin.Detail($"{Tag}   {step.GetType().Name} on '{cfgName}' skipped - belongs to the Void, which we do not build.");
                continue;
            }
            // Copies run with their own seed; the random state is restored afterwards.
            Component owner = step as Component;
            // Only steps on copies are reseeded; steps on originals keep consuming the shared
            // random sequence.
            bool isCopy = owner != null && IsCopy(owner.transform);
            // The global Unity random state is saved first so that, after a copy's seeded run, the
            // originals continue with the same sequence they would have drawn had the copy not
            // run.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            if (isCopy) FinalAscentGeneration.SeedFor(owner);
            // A throwing step is logged and the loop goes on with the next one. The finally block
            // restores the random state even after an exception.
            try { step.RunStep(); }
            catch (Exception e) { Plugin.Log.LogError($"{Tag} GenConfigStep [{i}] {step.GetType().Name} on '{cfgName}' throws: {e}"); }
            finally { if (isCopy) UnityEngine.Random.state = saved; }
        }
        ReportConfigSteps(steps);
        ReportBeachPrefabs(levelGen);
        ReportBeachSurface(levelGen, "BEFORE populating");

        // If MapHandler or its PropGrouper is missing, the coroutine ends here, before the Void is
        // built or anything is put to sleep, so no matching wake calls are needed.
        MapHandler map = Singleton<MapHandler>.Instance;
        PropGrouper grouper = map != null ? map.GetComponent<PropGrouper>() : null;
        if (grouper == null)
        {
            // Without the grouper the whole mountain stays empty - nothing sensible to do.
            Plugin.Log.LogError($"{Tag} No PropGrouper - without it the mountain stays empty.");
            yield break;
        }

        // The light grid is only inspected and logged; nothing here rebakes or edits it.
        LightVolume grid = UnityEngine.Object.FindFirstObjectByType<LightVolume>();
        if (grid != null)
            Plugin.Log.LogInfo($"{Tag} Light grid unchanged: origin {Fmt(grid.gridOffset)}, " +
                               $"grid spacing {grid.raySpacing:F2}, data " +
                               (grid.lightMapData.Uncompressed != null ? "present" : "MISSING") +
                               $", vanilla would rebake: {levelGen.updateLightmap}.");

        // The setup is applied a second time, now after the config steps ran and before anything
        // is built.
        FinalAscentSetup.Apply(levelGen);
        Quiet("Netz-Dinge schlafen legen", FinalAscentGuests.Sleep);
        // The Nadir build enumerator is wrapped and its frames are passed on one by one, so the
        // build can span several frames.
        foreach (object frame in FinalAscentFrames.Through(StepThrough("Das Nichts bauen", FinalAscentNadir.Build()))) yield return frame;
        // Nadir blocks are built, slept and woken only when FinalAscentNadirBlock reports any,
        // keeping the three calls paired.
        if (FinalAscentNadirBlock.Any)
            foreach (object frame in FinalAscentFrames.Through(StepThrough("Nadir-Bausteine bauen", FinalAscentNadirBlock.Build()))) yield return frame;
        // The Void and Nadir blocks sleep through the generation loop and are woken right after
        // it.
        Quiet("Nichts schlafen legen", FinalAscentVoid.Sleep);
        if (FinalAscentNadirBlock.Any) Quiet("Nadir-Bausteine schlafen legen", FinalAscentNadirBlock.Sleep);
        // Pushes the transform changes made so far to the physics engine, so raycasts and overlaps
        // in the generation loop see the newly built objects.
        Physics.SyncTransforms();

        // The generation loop.
        foreach (object frame in FinalAscentFrames.Through(FinalAscentGeneration.Run(grouper))) yield return frame;

        // Wakes in the order the sleeps were set up, with the network objects woken last.
        Quiet("Wake the Void again", FinalAscentVoid.Wake);
        if (FinalAscentNadirBlock.Any) Quiet("Wake the Nadir blocks again", FinalAscentNadirBlock.Wake);
        Quiet("Report the Void guard", FinalAscentVoidGuard.Report);

        Quiet("Wake network things again", FinalAscentGuests.Wake);
        // The scene finish runs before the AFTER surface report, so the report reflects painting
        // done there.
        FinishScene();
        ReportBeachSurface(levelGen, "AFTER populating");
        LogChosenVariants(levelGen);
        FinalAscentSetup.CountWhenDone(levelGen);
    }

    // Scene finish: paint, zones, item list and biome detection.
    internal static void FinishScene()
    {
        // Painting runs first, before zones are realigned and biomes are detected.
        FinalAscentRockPaintGate.PaintNow();
        FinalAscentZones.Realign();
        // The item list is refreshed only when a FakeItemManager instance exists.
        if (FakeItemManager.Instance != null) FakeItemManager.Instance.RefreshList();
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map != null)
        {
            // DetectBiomesMethod is invoked by reflection on the map; when it is null the call is
            // skipped and map.biomes keeps its old contents.
            DetectBiomesMethod?.Invoke(map, null);
            // Under a chain with copies each biome is listed only once, in the detected order.
            if (_chainRun != null && FinalAscentChain.HasCopies)
            {
                // Keeps the first occurrence of each biome type in order: a detected list A, B, A,
                // C becomes A, B, C.
                List<Biome.BiomeType> planned = new List<Biome.BiomeType>();
                foreach (Biome.BiomeType type in map.biomes)
                    if (!planned.Contains(type)) planned.Add(type);
                // Cleared and refilled in place rather than replaced, so anything holding the same
                // list object sees the deduplicated order.
                map.biomes.Clear();
                map.biomes.AddRange(planned);
            }
            Plugin.Log.LogInfo($"{Tag} Detected biomes (in this order): {string.Join(", ", map.biomes)}");
        }
    }

    // Logs the active variants of each chosen biome, with its spawner and object counts.
    private static void LogChosenVariants(LevelGeneration levelGen)
    {
        // Inactive selectors are included, but only options whose biome parent is activeSelf are
        // logged below.
        foreach (BiomeSelector selector in levelGen.GetComponentsInChildren<BiomeSelector>(true))
        {
            foreach (BiomeSelector.BiomeOption option in selector.Biomes)
            {
                if ((option != null ? option.biomeParent : null) == null || !option.biomeParent.gameObject.activeSelf) continue;
                GameObject root = option.biomeParent.gameObject;
                string chosen = "";
                // Collects the names of both active BiomeVariant and active VariantObject children
                // into one comma-joined string.
                foreach (BiomeVariant variant in root.GetComponentsInChildren<BiomeVariant>(true))
                    if (variant.gameObject.activeSelf)
                        chosen += (chosen.Length > 0 ? ", " : "") + variant.name;
                foreach (VariantObject variant in root.GetComponentsInChildren<VariantObject>(true))
                    if (variant.gameObject.activeSelf)
                        chosen += (chosen.Length > 0 ? ", " : "") + variant.name;
                List<string> options = new List<string>();
                // Lists every VariantObject and brackets the active ones, for example "a, [b], c".
                foreach (VariantObject variant in root.GetComponentsInChildren<VariantObject>(true))
                    options.Add(variant.gameObject.activeSelf ? "[" + variant.name + "]" : variant.name);
                if (options.Count > 0)
                    Plugin.Detail($"{Tag}   Options were: {string.Join(", ", options)}");
                // Both counts include inactive children; the Transform count also includes the
                // biome root itself.
                int spawners = root.GetComponentsInChildren<PropSpawner>(true).Length;
                int objects = root.GetComponentsInChildren<Transform>(true).Length;
                Plugin.Log.LogInfo($"{Tag} Variant {option.biomeParent.biomeType}: " + (chosen.Length > 0 ? chosen : "none") +
                                   $" ({spawners} PropSpawner, {objects} objects)");
            }
        }
    }

    /// <summary>
    /// Decides which PeakHandler stays as the summit. Outside a chain, or when the chain ends on a
    /// Citadel, the summit under kilnRoot is deleted and the one under citadelRoot is kept. Any
    /// other chain ending is handled by PlaceChainSummit.
    /// </summary>
    private static void MovePeakToCitadel(LevelGeneration levelGen)
    {
        // Chain not ending on a Citadel: the summit is placed by PlaceChainSummit.
        if (_chainRun != null && FinalAscentChain.Last != ChainKind.Citadel)
        {
            PlaceChainSummit(levelGen);
            return;
        }
        GameObject kilnRoot = FindBiomeRoot(levelGen, (Biome.BiomeType)3);
        GameObject citadelRoot = FindBiomeRoot(levelGen, (Biome.BiomeType)8);
        // Inactive summits are included, so a summit inside a disabled biome is still found and
        // sorted.
        PeakHandler[] peaks = UnityEngine.Object.FindObjectsByType<PeakHandler>(
            FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (PeakHandler peak in peaks)
        {
            bool onKiln = kilnRoot != null && peak.transform.IsChildOf(kilnRoot.transform);
            bool onCitadel = citadelRoot != null && peak.transform.IsChildOf(citadelRoot.transform);
            // DestroyImmediate removes the summit at once, so later searches in the same frame no
            // longer find it.
            if (onKiln)
            {
                int objCount = peak.GetComponentsInChildren<Transform>(true).Length;
                Plugin.Detail($"{Tag}   Kiln summit '{peak.name}' is being deleted ({objCount} objects).");
                UnityEngine.Object.DestroyImmediate(peak.gameObject);
            }
            else if (onCitadel)
            {
                Plugin.Detail($"{Tag}   Citadel summit '{peak.name}' becomes the active one.");
                // SummitKeeper is set and stray origin rocks are hidden only during a chain run.
                if (_chainRun != null)
                {
                    SummitKeeper = peak;
                    int hidden = HideOriginRocks(peak.transform);
                    Plugin.Detail($"{Tag}   Citadel summit: {hidden} stray origin rock(s) off.");
                }
            }
            else
            {
                Plugin.Detail($"{Tag}   Summit '{peak.name}' belongs to neither of the two blocks.");
            }
        }
        if (peaks.Length == 0)
            Plugin.Log.LogWarning($"{Tag} No PeakHandler found - the summit stays where it is.");
        // Runs only after all deletions, so a destroyed summit is not left as the singleton.
        ReleaseSingleton<PeakHandler>();
        // Chain ending on a Citadel copy: the summit moves onto the copy.
        if (_chainRun != null && SummitKeeper != null && FinalAscentChain.SummitOnCopy(_chainRun))
            DetachCitadelSummit(SummitKeeper);
    }

    // Detaches the Citadel summit into its own cap object and moves it by the peak offset.
    private static void DetachCitadelSummit(PeakHandler peak)
    {
        // The summit belongs to the last slot of the chain run.
        int slot = _chainRun.Count - 1;
        // A copy index of 0 marks the original. The mismatch is only logged and the detach still
        // happens.
        if (FinalAscentChain.CopyAt(slot) == 0)
            Plugin.Log.LogWarning($"{Tag} Builder: chain ends on a repeated Citadel, but slot {slot + 1} is planned as the " +
                                  $"original - summit detached anyway.");
        MapHandler map = Singleton<MapHandler>.Instance;
        // The cap is parented with worldPositionStays false, so it sits at the map's origin; as
        // last sibling it comes after the other map children.
        GameObject cap = new GameObject("FA_PeakCap");
        if (map != null) cap.transform.SetParent(map.transform, false);
        cap.transform.SetAsLastSibling();
        // The offset is added before reparenting. Because SetParent keeps the world position, the
        // summit ends at its original place plus PeakOffset.
        peak.transform.position += FinalAscentChain.PeakOffset;
        peak.transform.SetParent(cap.transform, true);
        peak.gameObject.SetActive(true);
        _peakCap = peak.gameObject;
        // Singleton<PeakHandler> holds its instance in a private static field, read and written by
        // reflection. It is replaced only when it differs from this peak, and set to null if the
        // peak is not active in the hierarchy.
        FieldInfo instanceField = AccessTools.Field(typeof(Singleton<PeakHandler>), "_instance");
        if (instanceField != null && instanceField.GetValue(null) != peak)
            instanceField.SetValue(null, peak.gameObject.activeInHierarchy ? peak : null);
        Plugin.Log.LogInfo($"{Tag} Builder summit: '{peak.name}' detached onto the Citadel copy at slot {slot + 1} " +
                           $"(offset {Fmt(FinalAscentChain.PeakOffset)}), at {Fmt(peak.transform.position)}.");
    }

    // Every Citadel but the last one loses its roof slab, once per physical copy.
    private static void StripMidCitadels()
    {
        // The last slot keeps its roof because the summit sits there.
        int last = _chainRun.Count - 1;
        HashSet<GameObject> done = new HashSet<GameObject>();
        foreach (ChainInstance inst in FinalAscentChain.Instances)
        {
            if (inst.Kind != ChainKind.Citadel || inst.Index == last || inst.Root == null) continue;
            // Several chain instances can share one root object; the HashSet strips each root only
            // once.
            if (!done.Add(inst.Root)) continue;
            Plugin.Detail($"{Tag}   Citadel at slot {inst.Index + 1} ('{inst.Root.name}'): roof slab off.");
            FinalAscentRoofSlab.Strip(inst.Root);
        }
    }

    // Hides stray rocks at the summit's origin (no collider, within 1 u); returns how many.
    private static int HideOriginRocks(Transform summit)
    {
        // Only direct children are checked, not deeper descendants.
        int hidden = 0;
        for (int i = 0; i < summit.childCount; i++)
        {
            Transform child = summit.GetChild(i);
            if (!child.gameObject.activeSelf || child.name != "Rock_Round.002_AutoLOD") continue;
            // The distance is measured in the summit's local space: a child at (0.6, 0, 0.6) has a
            // square of 0.72 and is hidden, while one at (0.8, 0, 0.8) has 1.28 and stays.
            if (child.localPosition.sqrMagnitude >= 1f * 1f) continue;
            // A rock is hidden only when it has an LODGroup and no collider anywhere beneath it,
            // inactive colliders included, so rocks that can be stood on stay.
            if (child.GetComponent<LODGroup>() == null || child.GetComponentInChildren<Collider>(true) != null) continue;
            child.gameObject.SetActive(false);
            hidden++;
        }
        return hidden;
    }

    // Chain not ending on a Citadel: the Kiln summit is kept; unless the chain ends on the
    // original Kiln it is detached and moved by the peak offset behind the last camp.
    private static void PlaceChainSummit(LevelGeneration levelGen)
    {
        GameObject kilnRoot = FindBiomeRoot(levelGen, (Biome.BiomeType)3);
        GameObject citadelRoot = FindBiomeRoot(levelGen, (Biome.BiomeType)8);
        PeakHandler keeper = null;
        bool citadelRemoved = false;
        // If several summits sit under the Kiln root, the last one returned wins as keeper.
        foreach (PeakHandler peak in UnityEngine.Object.FindObjectsByType<PeakHandler>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (kilnRoot != null && peak.transform.IsChildOf(kilnRoot.transform))
            {
                keeper = peak;
            }
            else if (citadelRoot != null && peak.transform.IsChildOf(citadelRoot.transform))
            {
                // The Citadel summit is deleted only when the chain contains a Gloom or Citadel
                // part; otherwise it is left untouched.
                if (FinalAscentChain.Has(ChainKind.Gloom) || FinalAscentChain.Has(ChainKind.Citadel))
                {
                    Plugin.Detail($"{Tag}   Citadel summit '{peak.name}' is being deleted (chain does not end there).");
                    UnityEngine.Object.DestroyImmediate(peak.gameObject);
                    citadelRemoved = true;
                }
            }
        }
        // The roof slab is stripped only once a Citadel summit has actually been deleted.
        if (citadelRemoved) FinalAscentRoofSlab.Strip(citadelRoot);
        if (keeper == null)
        {
            Plugin.Log.LogError($"{Tag} Builder: no Kiln summit found - the mountain has no PEAK.");
            return;
        }
        int hidden = HideOriginRocks(keeper.transform);
        // The summit stays in place only when the chain's last slot is the original Kiln, meaning
        // kind Kiln with copy index 0.
        bool onOriginalKiln = FinalAscentChain.Last == ChainKind.Kiln && FinalAscentChain.CopyAt(_chainRun.Count - 1) == 0;
        if (!onOriginalKiln)
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            GameObject cap = new GameObject("FA_PeakCap");
            if (map != null) cap.transform.SetParent(map.transform, false);
            cap.transform.SetAsLastSibling();
            // Here the summit is reparented first and moved afterwards; the world result matches
            // DetachCitadelSummit, its original place plus PeakOffset.
            keeper.transform.SetParent(cap.transform, true);
            keeper.transform.position += FinalAscentChain.PeakOffset;
            keeper.gameObject.SetActive(true);
            _peakCap = keeper.gameObject;
        }
        // Same singleton correction as in DetachCitadelSummit, so the singleton points at the kept
        // summit, or at null if it is inactive.
        FieldInfo instanceField = AccessTools.Field(typeof(Singleton<PeakHandler>), "_instance");
        if (instanceField != null && instanceField.GetValue(null) != keeper)
            instanceField.SetValue(null, keeper.gameObject.activeInHierarchy ? keeper : null);
        SummitKeeper = keeper;
        Plugin.Log.LogInfo($"{Tag} Builder summit: '{keeper.name}' " +
                           (_peakCap != null
                               ? $"detached and placed behind the last camp (offset {Fmt(FinalAscentChain.PeakOffset)})"
                               : "stays on the Kiln") +
                           $", at {Fmt(keeper.transform.position)}, {hidden} stray origin rock(s) off.");
    }

    // Sets the summit cap onto the end of the chain: the Nadir walkway tip, the solo cap edge,
    // an edge hang, or else the median ground height of a 3x3 probe grid around the last camp.
    private static void SnapPeakCap(LevelGeneration levelGen)
    {
        // Needs _peakCap set by an earlier detach, because every branch that moves the cap goes
        // through MoveCap.
        ChainKind kind = FinalAscentChain.Last;
        int slot = _chainRun.Count - 1;
        GameObject host = FinalAscentChain.RootAt(slot);
        if (host == null)
            return;
        // Guards against a chain run with more slots than recorded instances.
        ChainInstance inst = slot < FinalAscentChain.Instances.Count ? FinalAscentChain.Instances[slot] : null;
        // For an instance with a ModId and a campfire, ground is searched on the campfire object
        // instead of the slot root.
        if (inst != null && inst.ModId != null && inst.Campfire != null)
            host = inst.Campfire;
        Vector3 ex = FinalAscentChain.ExitAt(slot);
        // Syncs transforms so the ground probes below see the current positions of the moved chain
        // parts.
        Physics.SyncTransforms();
        if (kind == ChainKind.Nadir)
        {
            // Moves the walkway end from being relative to the Nadir camp onto the real exit of
            // the slot.
            Vector3 endWorld = ex - FinalAscentChain.NadirCamp + FinalAscentChain.NadirWalkEnd;
            // Subtracting the current PeakOffset turns the wanted total displacement, the walkway
            // tip minus BridgeFoot plus a small nudge, into a relative shift for MoveCap.
            MoveCap(endWorld - BridgeFoot + new Vector3(0f, -0.3f, -1.5f)
                - FinalAscentChain.PeakOffset, $"placed at the tip of the Nadir walkway {Fmt(endWorld)}");
            return;
        }
        // A solo cap edge takes precedence over edge hanging and the ground probe.
        if (FinalAscentSolo.CapEdge(out Vector3 edge, out string edgeWhat))
        {
            MoveCap(edge - BridgeFoot + new Vector3(0f, -4.05f, 0f) - FinalAscentChain.PeakOffset, edgeWhat);
            return;
        }
        // When HangOnEdge reports success it has placed the cap itself.
        if (HangOnEdge(host, ex, kind))
            return;
        Vector3 camp = ex - KilnCampfireShift;
        List<float> hits = new List<float>();
        // Probes a 3x3 grid with 4-unit spacing around the camp, each ray starting EdgeRise above
        // it; a NaN result means no ground was hit.
        float[] probe = { -4f, 0f, 4f };
        foreach (float dx in probe)
            foreach (float dz in probe)
            {
                float y = FloorBelow(host, camp + new Vector3(dx, EdgeRise, dz), 63.125f);
                if (!float.IsNaN(y)) hits.Add(y);
            }
        // With fewer than 3 hits the median is not trusted and the cap stays.
        if (hits.Count < 3)
        {
            Plugin.Log.LogInfo($"{Tag} Builder: no ground of {kind} below the summit entry ({hits.Count} hits) - cap stays.");
            return;
        }
        // Takes the median after sorting: with 9 hits that is index 4, and with 4 hits index 2,
        // the upper middle.
        hits.Sort();
        float dy = hits[hits.Count / 2] - PeakSink - camp.y;
        // Downward moves are capped at 5 units before GroundLower is subtracted: a raw −12 becomes
        // −5, then −5 minus GroundLower.
        dy = Mathf.Max(dy, -5f) - GroundLower;
        // Shifts below 0.3 are treated as already in place, and those above 80 are rejected as
        // likely bad ground hits.
        if (Mathf.Abs(dy) < 0.3f || Mathf.Abs(dy) > 80f)
        {
            Plugin.Log.LogInfo($"{Tag} Builder: summit cap stays (deviation {dy:F1}).");
            return;
        }
        // Only the height changes in this branch; x and z stay.
        MoveCap(new Vector3(0f, dy, 0f), $"set on the ground of {kind} ({hits.Count} hits)");
    }

    /// <summary>
    /// Shifts the cap and keeps every record of the peak's position in step with it. It
    /// dereferences _peakCap without a check, so the cap must exist.
    /// </summary>
    private static void MoveCap(Vector3 shift, string what)
    {
        _peakCap.transform.position += shift;
        // The chain's peak offset is shifted first, so the Offsets entry and the world
        // registration below read the updated value.
        FinalAscentChain.ShiftPeak(shift);
        Offsets[(Biome.BiomeType)5] = FinalAscentChain.PeakOffset;
        ShiftHeightConstraints(_peakCap, shift.y);
        // Spawn pools are adjusted only along z and y; an x component of the shift is not passed
        // on to them.
        ShiftSpawnPools(_peakCap, shift.z, shift.y);
        FinalAscentWorld.Register(_peakCap.transform, FinalAscentChain.PeakOffset);
        // Syncs again so later physics queries see the cap at its new place.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"{Tag} Builder: summit cap {what}, moved by {Fmt(shift)}.");
    }
}
