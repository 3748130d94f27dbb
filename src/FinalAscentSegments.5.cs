/*
 * Builds the stage objects that split the map's segments into playable stages, and stocks stage
 * roots and the summit at the right moments. Wire clears the per-level state, then either wires a
 * built chain or the fixed layout: two merged segments, segment 4's Kiln, Gloom and Citadel chain,
 * and a lone stage for every remaining segment. After that it turns off variant redirects and
 * rebuilds progress, biomes and ambience. Stages link forward through Next and are found per
 * segment in FirstStage/VisibleStage and per campfire in StageByCampfire. Coroutines stock loot
 * after a group enters a stage or at chain start, polling activation flags against real-time
 * deadlines; the start and look-ahead stocking runs only on the master client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    // Wiring of the stage chain onto the map's segments, and stocking of stage roots and the summit.
    internal static partial class FinalAscentSegments
    {
        /// <summary>
        /// Runs after a group enters `entering` in segment `s`. The fixed order is: wait for
        /// activation, sort old loot, stock the root, stock the stage ahead, stock the summit,
        /// drain the loot queue, then top up campfire food two seconds later.
        /// </summary>
        private static IEnumerator AfterGroupRoutine(FinalAscentStage entering, Segment s)
        {
            // Wait (at most 30 s) until the stage's terrain and campfire are active
            float until = Time.realtimeSinceStartup + 30f;
            // `&&` binds tighter than `||`, so each null check pairs only with its own activity
            // test. A null terrain or campfire counts as ready. Real time is used, so a changed
            // time scale does not stretch the 30 s limit.
            while (Time.realtimeSinceStartup < until &&
                   (entering.Terrain != null && !entering.Terrain.activeInHierarchy ||
                    entering.Campfire != null && !entering.Campfire.activeSelf))
                yield return null;

            Guard("sort old loot", SortGroupLoot);

            // Roots, Mesa and Gloom are always stocked on entry. A solo Citadel that owns its
            // chain instance is skipped when it was stocked ahead, which happens when the previous
            // stage began. This avoids stocking the same root twice. Example: a Citadel at ordinal
            // 2 owning instance 2, with EntersAtOwnCamp(2) true, is stocked by StockAhead when
            // ordinal 1 starts, not here.
            if (entering.Kind == ChainKind.Roots || entering.Kind == ChainKind.Mesa ||
                entering.Kind == ChainKind.Gloom ||
                (OwnsCitadelRoot(entering) && !StockedAhead(entering)))
                Guard("stock root", () => SpawnRootExtras(entering));

            // Does nothing unless this machine is master and the following stage qualifies as
            // stocked ahead.
            Guard("stock the Citadel ahead", () => StockAhead(entering));

            // The summit is stocked when the last stage of the chain is entered, except when the
            // group change happened in Segment.TheKiln.
            if (entering == LastStage && s != Segment.TheKiln)
                Guard("stock summit", SpawnPeakItems);

            // Give queued loot up to 2.5 s to drain in small lumps...
            float drainUntil = Time.realtimeSinceStartup + 2.5f;
            // Each frame passes a budget of 5.0 to DrainLoot. This continues until nothing is
            // pending or 2.5 s of real time have passed.
            while (LootPending && Time.realtimeSinceStartup < drainUntil)
            {
                Guard("clear old loot", () => DrainLoot(5.0));
                yield return null;
            }

            // ... then drain the rest at once
            Guard("clear old loot", () => DrainLoot(double.PositiveInfinity));
            // The extra 2 s wait comes before the food top-up. A null campfire or the one held in
            // StrippedCamp gets no top-up and no watcher.
            yield return new WaitForSeconds(2.0f);
            GameObject camp = entering.Campfire;
            if (camp == null || camp == StrippedCamp) yield break;
            // `done` starts true, so if the lambda never assigns it, the watcher is started with
            // `false`. The watcher receives `!done`, so it gets `true` when EnsureFood reports
            // false. It runs on the plugin instance, independent of this routine.
            bool done = true;
            Guard("top up campfire food", () => done = FinalAscentCampfireFood.EnsureFood(camp, "on group change"));
            Plugin.Instance.StartCoroutine(FinalAscentCampfireFood.WatchUntilLit(camp, !done));
        }

        // True for a solo Citadel stage whose chain instance is owned by its own ordinal.
        private static bool OwnsCitadelRoot(FinalAscentStage stage)
        {
            // Checks the ordinal against the bounds of Instances before indexing. A negative
            // ordinal, or for example ordinal 3 with only 3 instances, yields false rather than an
            // index error.
            int ordinal = stage.Ordinal;
            return stage.Kind == ChainKind.Citadel && stage.Solo && ordinal >= 0 &&
                   ordinal < FinalAscentChain.Instances.Count &&
                   FinalAscentChain.Instances[ordinal].Owner == ordinal;
        }

        /// <summary>
        /// A stage is stocked ahead only when it owns its Citadel root and
        /// FinalAscentSolo.EntersAtOwnCamp holds for its ordinal. AfterGroupRoutine and StockAhead
        /// both use this to decide which of the two moments stocks the root.
        /// </summary>
        private static bool StockedAhead(FinalAscentStage stage)
        {
            return OwnsCitadelRoot(stage) && FinalAscentSolo.EntersAtOwnCamp(stage.Ordinal);
        }

        // Master only: stocks the root of the stage after this one when that stage is stocked ahead.
        // Returns the number of spawners triggered, 0 otherwise.
        private static int StockAhead(FinalAscentStage stage)
        {
            // Finds the next stage by ordinal + 1 through StageAfter. It returns 0 for the last
            // stage, on non-master machines, or when the next stage is not stocked ahead.
            FinalAscentStage next = StageAfter(stage);
            if (next == null || !PhotonNetwork.IsMasterClient || !StockedAhead(next))
                return 0;
            int stocked = SpawnRootExtras(next);
            Plugin.Log.LogInfo($"{Tag} TFA Builder: {stage.Kind} slot {stage.Ordinal + 1} began - {stocked} spawners of the Citadel " +
                               "ahead outside its terrain triggered (treasure room by its hall camp).");
            return stocked;
        }

        // Once per first stage: stocks the start Citadel's treasure room, or the one of the stage after it.
        private static void StockStartRoot()
        {
            // Takes the first element of AllStages and stops there; an empty sequence leaves
            // `first` null.
            FinalAscentStage first = null;
            foreach (FinalAscentStage stage in AllStages())
            {
                first = stage;
                break;
            }
            // _startRootDecided holds the first stage already handled, so repeated calls for the
            // same stage return at once. A newly built first stage object is handled again.
            if (first == null || first == _startRootDecided) return;
            _startRootDecided = first;
            // Only an ordinal-0 first stage qualifies. The room is that stage itself if it owns
            // its Citadel root, otherwise the stage after it, which may be null.
            FinalAscentStage room = first.Ordinal != 0 ? null : OwnsCitadelRoot(first) ? first : StageAfter(first);
            // When the room is the next stage, it must also be stocked ahead; otherwise nothing is
            // stocked at start.
            if (Plugin.Instance == null || room == null || room != first && !StockedAhead(room)) return;
            // A non-master client, or a room whose state was restored, only logs who handles the
            // treasure room and starts no coroutine.
            if (!PhotonNetwork.IsMasterClient || FinalAscentContinue.RoomRestored)
            {
                Plugin.Detail($"{Tag}   TFA Builder: the " + (room == first ? "start" : "next") +
                              " Citadel's treasure room is left to the " +
                              (FinalAscentContinue.RoomRestored ? "restore." : "host."));
                return;
            }
            Plugin.Instance.StartCoroutine(StockStartRootRoutine(first, room));
        }

        /// <summary>
        /// Polls every frame until MapHandler reports its initial spawners ran and the room's root
        /// is active in the hierarchy, or until the deadline passes. The checks after the loop
        /// decide whether stocking still applies.
        /// </summary>
        private static IEnumerator StockStartRootRoutine(FinalAscentStage first, FinalAscentStage room)
        {
            // Wait until the initial spawners ran and the room's root is active (at most 60 s, 3 s without the flag)
            float until = Time.realtimeSinceStartup + 60f;
            // Without the reflected hasSpawnedInitialSpawners field, `spawned` can never become
            // true. The loop therefore just waits out a shorter 3 s deadline.
            if (InitialSpawnedField == null)
            {
                Plugin.Log.LogWarning($"{Tag} MapHandler.hasSpawnedInitialSpawners not found - the start Citadel is stocked after 3 s.");
                until = Time.realtimeSinceStartup + 3f;
            }
            while (Time.realtimeSinceStartup < until)
            {
                MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
                // The flag is read by reflection and unboxed; a missing MapHandler counts as not
                // spawned yet.
                bool spawned = map != null && InitialSpawnedField != null && (bool)InitialSpawnedField.GetValue(map);
                bool rootActive = room.Root != null && room.Root.activeInHierarchy;
                if (spawned && rootActive) break;
                yield return null;
            }

            // Conditions may have changed during the wait. Mastership can move to another client,
            // or Wire can rebuild the stages so that FirstOf for this segment no longer returns
            // the same object.
            if (!PhotonNetwork.IsMasterClient || FirstOf(first.SegmentIndex) != first || room.Root == null)
            {
                Plugin.Log.LogWarning($"{Tag} TFA Builder: the " + (room == first ? "start" : "next") +
                                      " Citadel's treasure room was not stocked - " +
                                      (PhotonNetwork.IsMasterClient
                                          ? "the stages were replaced while waiting."
                                          : "this machine is no longer the host."));
                yield break;
            }
            // For the next stage's room, StockAhead(first) does the stocking. It re-checks
            // mastership and StockedAhead on the stage after `first`.
            if (room != first)
            {
                Guard("stock the Citadel ahead", () => StockAhead(first));
                yield break;
            }
            int stocked = 0;
            // `stocked` stays 0 if the lambda does not complete its assignment, and the log then
            // reports 0 spawners.
            Guard("stock start root", () => stocked = SpawnRootExtras(first));
            Plugin.Log.LogInfo($"{Tag} TFA Builder: the chain starts with a single Citadel - {stocked} spawners of its root outside " +
                               "the terrain triggered (treasure room).");
        }

        // A chain of a single stage: its summit is stocked at the start.
        private static void StockStartSummit()
        {
            // Applies only when segment 0's first stage is also LastStage, meaning a one-stage
            // chain, and the summit is not yet spawned. PeakSpawned keeps a second call from
            // starting another routine.
            FinalAscentStage first = FirstOf(0);
            if (first == null || first.Ordinal != 0 || first != LastStage || PeakSpawned) return;
            if (!PhotonNetwork.IsMasterClient || FinalAscentContinue.RoomRestored || Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(StockStartSummitRoutine(first));
        }

        private static IEnumerator StockStartSummitRoutine(FinalAscentStage first)
        {
            // 60 s while the reflected flag can be read, 3 s otherwise; the loop below only leaves
            // early on the flag.
            float until = Time.realtimeSinceStartup + (InitialSpawnedField != null ? 60f : 3f);
            while (Time.realtimeSinceStartup < until)
            {
                MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
                if (map != null && InitialSpawnedField != null && (bool)InitialSpawnedField.GetValue(map))
                    break;
                yield return null;
            }
            // Re-checks after waiting: mastership may have moved, or a rebuild may have put a
            // different stage first in segment 0.
            if (!PhotonNetwork.IsMasterClient || FirstOf(0) != first)
            {
                Plugin.Log.LogWarning($"{Tag} TFA Builder: the one-block summit was not stocked - " +
                                      (PhotonNetwork.IsMasterClient
                                          ? "the stages were replaced while waiting."
                                          : "this machine is no longer the host."));
                yield break;
            }
            Plugin.Log.LogInfo($"{Tag} TFA Builder: the chain is a single {first.Kind} - its summit is stocked at the start.");
            Guard("stock summit", SpawnPeakItems);
        }

        /// <summary>
        /// Linear scan for the stage whose ordinal is one higher. It returns null for a null stage
        /// or for the last ordinal.
        /// </summary>
        private static FinalAscentStage StageAfter(FinalAscentStage stage)
        {
            if (stage == null) return null;
            foreach (FinalAscentStage candidate in AllStages())
                if (candidate.Ordinal == stage.Ordinal + 1)
                    return candidate;
            return null;
        }

        internal static bool FogEnded()
        {
            OrbFogHandler fog = Zorro.Core.Singleton<OrbFogHandler>.Instance;
            // The origins array is read by reflection. A missing handler, a missing field, or a
            // value of another type all give null.
            FogSphereOrigin[] origins = fog != null ? FogOriginsField?.GetValue(fog) as FogSphereOrigin[] : null;
            // Not set up yet — not "ended" either
            return origins != null && fog.currentID >= origins.Length;
        }

        // Moves the fog past its last origin. Does nothing when it is already there.
        internal static void EndOfChain()
        {
            // Uses the same origins lookup as FogEnded, so "already past the end" is judged the
            // same way in both.
            OrbFogHandler fog = Zorro.Core.Singleton<OrbFogHandler>.Instance;
            FogSphereOrigin[] origins = fog != null ? FogOriginsField?.GetValue(fog) as FogSphereOrigin[] : null;
            if (fog == null || origins == null || fog.currentID >= origins.Length) return;
            // The origin count is one past the last valid index. Example: with 5 origins (IDs 0 to
            // 4), SetFogOrigin(5) is called, and FogEnded then sees 5 >= 5.
            fog.SetFogOrigin(origins.Length);
            Plugin.Log.LogInfo($"{Tag} Builder: last campfire - the fog is through, on to the PEAK.");
        }

        // Every segment not wired yet gets a single stage of its own vanilla level.
        private static void RegisterLoneSegments(MapHandler map)
        {
            // Used only on the fixed-layout path, after MergeSegment and BuildKilnChain have
            // filled FirstStage for their segments.
            for (int i = 0; i < map.segments.Length; i++)
            {
                if (FirstStage.ContainsKey(i)) continue; // merged level: already wired
                MapHandler.MapSegment segment = map.segments[i];
                if (segment == null) continue;
                GameObject parent = SegmentParentField.GetValue(segment) as GameObject;
                if (parent == null) continue;
                // Looks for a Biome on the parent or its ancestors, including inactive ones; the
                // stage's fields fall back to Shore values when none is found.
                Biome biome = parent.GetComponentInParent<Biome>(true);
                // With no biome the kind is Shore. InnerCaldera at segment index 4 or above
                // becomes Kiln; elsewhere KindOf maps InnerCaldera to Caldera. Example: an
                // InnerCaldera biome at index 4 gives ChainKind.Kiln, at index 3 it gives
                // ChainKind.Caldera.
                ChainKind kind = biome == null ? ChainKind.Shore :
                    biome.biomeType == Biome.BiomeType.InnerCaldera && i >= 4 ? ChainKind.Kiln :
                    KindOf(biome.biomeType);
                // A one-stage chain with no Next, chain index 0 and TerrainOnly set. Root falls
                // back to the segment parent when there is no biome.
                FinalAscentStage stage = new FinalAscentStage
                {
                    Kind = kind,
                    Type = biome != null ? biome.biomeType : Biome.BiomeType.Shore,
                    Presence = biome != null ? biome.biomeType : Biome.BiomeType.Shore,
                    Title = TitleOf(biome != null ? biome.biomeType : Biome.BiomeType.Shore),
                    Root = biome != null ? biome.gameObject : parent,
                    Terrain = parent,
                    Campfire = SegmentCampfireField.GetValue(segment) as GameObject,
                    Profile = DayNightProfileField.GetValue(segment) as DayNightProfile,
                    SegmentIndex = i,
                    ChainIndex = 0,
                    TerrainOnly = true,
                };
                FirstStage[i] = stage;
                VisibleStage[i] = stage;
                Plugin.Detail($"{Tag}   Added single stage for segment {i}: {stage.Type} ('{parent.name}').");
            }
        }

        // Clears the per-level state and wires the stages onto the map's segments.
        internal static void Wire()
        {
            // All per-level state is cleared before anything is wired. The wiring methods add to
            // FirstStage, VisibleStage and StageByCampfire, so entries from a previous level would
            // otherwise stay mixed in.
            _stockedKey = -1;
            StageByCampfire.Clear();
            GroupExitFires.Clear();
            TerminalFires.Clear();
            PeakSpawned = false;
            StrippedCamp = null;
            Frozen.Clear();
            CampFogZ = null;
            ReparentedCampfires.Clear();
            FinalAscentCamps.Reset();
            VisibleStage.Clear();
            FirstStage.Clear();
            LootQueue.Clear();
            GroupLoot.Clear();
            FinalAscentParking.Reset();

            MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
            // Segments and variant segments are both required, even on the built-chain path; a
            // partial MapHandler stops wiring after the reset.
            if (map == null || map.segments == null || map.variantSegments == null)
            {
                Plugin.Log.LogError($"{Tag} MapHandler incomplete - cannot wire.");
                return;
            }

            // Selectors are collected including inactive ones. The fixed layout addresses them by
            // position (1, 2 and 3), so their order in the hierarchy matters.
            LevelGeneration levelGeneration = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
            BiomeSelector[] selectors = levelGeneration != null
                ? levelGeneration.GetComponentsInChildren<BiomeSelector>(true)
                : new BiomeSelector[0];

            // FinalAscentBuilder.ChainBuild picks between the built chain from
            // FinalAscentChain.Run and the fixed layout.
            List<ChainBlock> chain = FinalAscentBuilder.ChainBuild ? FinalAscentChain.Run : null;
            if (chain != null)
            {
                WireChain(map, selectors, chain);
            }
            else
            {
                // Segment 1 uses selector 1 and variant 1 to play Tropics then Roots. Segment 2
                // uses selector 2 and variant 0 to play Alpine then Mesa.
                MergeSegment(map, selectors, 1, 1, 1, Biome.BiomeType.Tropics, Biome.BiomeType.Roots);
                MergeSegment(map, selectors, 2, 2, 0, Biome.BiomeType.Alpine, Biome.BiomeType.Mesa);
                BuildKilnChain(map, selectors);
                // Runs last so it only fills segments the merges and the Kiln chain left unwired.
                RegisterLoneSegments(map);
            }
            // Disable the variant redirects
            for (int i = 0; i < map.segments.Length; i++)
            {
                // Every segment that has a variant gets hasVariant cleared, on both paths. This
                // turns off the map's own redirect to variant segments that the stages now cover.
                if (map.segments[i] == null || !map.segments[i].hasVariant) continue;
                map.segments[i].hasVariant = false;
                Plugin.Detail($"{Tag}   Segment {i}: variant redirect disabled.");
            }
            // These run after all stages are registered, so they see the final
            // FirstStage/VisibleStage contents.
            FinalAscentProgress.Rebuild();
            FinalAscentBiomes.Capture(map);
            FinalAscentAmbience.Apply();
        }

        // The segment keeps its terrain and campfire as the first stage; the variant's terrain and
        // campfire become the second stage. The variant campfire is moved under the map and deactivated.
        private static void MergeSegment(MapHandler map, BiomeSelector[] selectors, int segmentIndex, int selectorIndex, int variantIndex, Biome.BiomeType first, Biome.BiomeType second)
        {
            // Out-of-range segment or variant indexes log an error and leave the segment unwired,
            // so RegisterLoneSegments later gives it a lone stage.
            if (segmentIndex >= map.segments.Length || variantIndex >= map.variantSegments.Length)
            {
                Plugin.Log.LogError($"{Tag} Segment {segmentIndex}: index out of range.");
                return;
            }
            MapHandler.MapSegment segment = map.segments[segmentIndex];
            MapHandler.MapSegment variant = map.variantSegments[variantIndex];
            if (segment == null || variant == null || selectorIndex >= selectors.Length)
            {
                Plugin.Log.LogError($"{Tag} Segment {segmentIndex}: missing data.");
                return;
            }
            GameObject selector = selectors[selectorIndex].gameObject;
            // Both biome roots must come from the same selector; if either is missing, nothing is
            // registered for the segment.
            GameObject firstRoot = FindBiomeRoot(selectors[selectorIndex], first);
            GameObject secondRoot = FindBiomeRoot(selectors[selectorIndex], second);
            if (firstRoot == null || secondRoot == null)
            {
                Plugin.Log.LogError($"{Tag} Segment {segmentIndex}: {first} or {second} not found.");
                return;
            }

            GameObject firstCampfire = SegmentCampfireField.GetValue(segment) as GameObject;
            GameObject variantCampfire = SegmentCampfireField.GetValue(variant) as GameObject;
            if (variantCampfire != null)
            {
                // `true` keeps the campfire's world position while it is reparented under the map.
                variantCampfire.transform.SetParent(map.transform, true);
                variantCampfire.SetActive(false);
            }
            // The second stage is built first so the first stage's Next can point at it. It takes
            // the variant's terrain, campfire and day-night profile.
            FinalAscentStage terrainStage = new FinalAscentStage
            {
                Kind = KindOf(second),
                Type = second,
                Presence = second,
                Title = TitleOf(second),
                Root = secondRoot,
                SegmentIndex = segmentIndex,
                Campfire = variantCampfire,
                Terrain = SegmentParentField.GetValue(variant) as GameObject,
                Profile = DayNightProfileField.GetValue(variant) as DayNightProfile,
            };
            // The first stage keeps the segment's own campfire and terrain; lighting that campfire
            // leads on to Next.
            FinalAscentStage campfireStage = new FinalAscentStage
            {
                Kind = KindOf(first),
                Type = first,
                Presence = first,
                Title = TitleOf(first),
                Root = firstRoot,
                SegmentIndex = segmentIndex,
                Campfire = firstCampfire,
                Terrain = SegmentParentField.GetValue(segment) as GameObject,
                Profile = DayNightProfileField.GetValue(segment) as DayNightProfile,
                Next = terrainStage,
            };

            campfireStage.ChainIndex = 0;
            terrainStage.ChainIndex = 1;
            // Only the first stage gets a wall key, equal to the segment index (1 or 2 in the
            // fixed layout).
            campfireStage.WallKey = segmentIndex;
            // Only the first stage's campfires are mapped in StageByCampfire. Each Campfire under
            // firstCampfire then resolves to campfireStage, whose Next is the variant stage.
            RegisterStageCampfires(firstCampfire, campfireStage);
            VisibleStage[segmentIndex] = campfireStage;
            FirstStage[segmentIndex] = campfireStage;

            // Component counts are gathered only for the detail log; -1 marks a missing terrain.
            int substeps = campfireStage.Terrain != null
                ? campfireStage.Terrain.GetComponentsInChildren<EnablingSubstep>(true).Length
                : -1;
            int spawners = campfireStage.Terrain != null
                ? campfireStage.Terrain.GetComponentsInChildren<ISpawner>(true).Length
                : -1;
            int selectorSpawners = selector.GetComponentsInChildren<ISpawner>(true).Length;
            Plugin.Detail($"{Tag}   Segment {segmentIndex}: segmentParent stays " +
                          $"'{(campfireStage.Terrain != null ? campfireStage.Terrain.name : "?")}' " +
                          $"({substeps} EnablingSubsteps, {spawners} spawners) instead of " +
                          $"'{selector.name}' ({selectorSpawners} spawners).");

            // The second biome's root starts inactive while the first stage is played.
            secondRoot.SetActive(false);
            Plugin.Detail($"{Tag}   Segment {segmentIndex}: '{selector.name}' = {first} -> " +
                          $"[{(firstCampfire != null ? firstCampfire.name : "-")}] -> {second} -> " +
                          $"[{(variantCampfire != null ? variantCampfire.name : "-")}]");
        }

        // Segment 4: the Kiln with a summit campfire of its own, then Gloom, then the Citadel.
        private static void BuildKilnChain(MapHandler map, BiomeSelector[] selectors)
        {
            // The method indexes selectors[3], segments[3] and [4], and variantSegments[2] and
            // [3], so it bails out before touching any of them when the arrays are too short.
            if (selectors.Length < 4 || map.segments.Length < 5 || map.variantSegments.Length < 4)
            {
                Plugin.Log.LogError($"{Tag} Segment 4: data incomplete, Gloom stays off.");
                return;
            }
            GameObject caldera = FindBiomeRoot(selectors[3], Biome.BiomeType.InnerCaldera);
            // Biome type Kiln is the root titled GLOOM, while InnerCaldera is titled THE KILN; see
            // TitleOf.
            GameObject gloom = FindBiomeRoot(selectors[3], Biome.BiomeType.Kiln);
            if (caldera == null || gloom == null)
            {
                Plugin.Log.LogError($"{Tag} Segment 4: Caldera or Gloom root missing.");
                return;
            }

            MapHandler.MapSegment volcano = map.segments[4];
            MapHandler.MapSegment kilnVariant = map.variantSegments[2];
            MapHandler.MapSegment citadelVariant = map.variantSegments[3];
            GameObject volcanoTerrain = SegmentParentField.GetValue(volcano) as GameObject;
            GameObject kilnTerrain = SegmentParentField.GetValue(kilnVariant) as GameObject;
            GameObject citadelTerrain = SegmentParentField.GetValue(citadelVariant) as GameObject;
            GameObject kilnCampfire = SegmentCampfireField.GetValue(kilnVariant) as GameObject;
            if (volcanoTerrain == null || kilnTerrain == null || citadelTerrain == null)
            {
                Plugin.Log.LogError($"{Tag} Segment 4: a terrain object is missing.");
                return;
            }

            // The summit campfire is built on the volcano terrain from segment 3's campfire.
            // Without it there is no campfire to register, and the chain is not wired.
            GameObject campfireRoot = CreateKilnSummitCampfire(map, volcanoTerrain,
                SegmentCampfireField.GetValue(map.segments[3]) as GameObject,
                (SpawnPool)(1 << 28), -1, "FA_KilnSummitCampfire");
            if (campfireRoot == null)
            {
                Plugin.Log.LogError($"{Tag} Segment 4: no summit campfire - the way to Gloom stays closed.");
                return;
            }
            // Segment 4's campfire field now points at the new summit campfire root.
            SegmentCampfireField.SetValue(volcano, campfireRoot);

            // The third stage, titled THE CITADEL. It has no campfire of its own and shares the
            // Gloom root, with Kind Citadel, Type Nature and Presence Kiln.
            FinalAscentStage kilnStage = new FinalAscentStage
            {
                Kind = ChainKind.Citadel,
                Type = Biome.BiomeType.Nature,
                Presence = Biome.BiomeType.Kiln,
                Title = "THE CITADEL",
                Root = gloom,
                Terrain = citadelTerrain,
                SegmentIndex = 4,
                Profile = DayNightProfileField.GetValue(citadelVariant) as DayNightProfile,
            };
            FinalAscentStage gloomStage = new FinalAscentStage
            {
                Kind = ChainKind.Gloom,
                Type = Biome.BiomeType.Kiln,
                Presence = Biome.BiomeType.Kiln,
                Title = "GLOOM",
                Root = gloom,
                Terrain = kilnTerrain,
                Campfire = kilnCampfire,
                SegmentIndex = 4,
                TerrainOnly = true,
                Next = kilnStage,
                Profile = DayNightProfileField.GetValue(kilnVariant) as DayNightProfile,
            };
            // The chain runs calderaStage -> gloomStage -> kilnStage, all in segment 4, with chain
            // indexes 0, 1 and 2 set below.
            FinalAscentStage calderaStage = new FinalAscentStage
            {
                Kind = ChainKind.Kiln,
                Type = Biome.BiomeType.InnerCaldera,
                Presence = Biome.BiomeType.InnerCaldera,
                Title = "THE KILN",
                Root = caldera,
                Terrain = volcanoTerrain,
                Campfire = campfireRoot,
                SegmentIndex = 4,
                TerrainOnly = true,
                Next = gloomStage,
                Profile = DayNightProfileField.GetValue(volcano) as DayNightProfile,
            };

            // Wall keys 40 and 41 stay apart from the segment-index keys 1 and 2 that MergeSegment
            // assigns.
            calderaStage.WallKey = 40;
            gloomStage.WallKey = 41;
            calderaStage.ChainIndex = 0;
            gloomStage.ChainIndex = 1;
            kilnStage.ChainIndex = 2;
            RegisterStageCampfires(campfireRoot, calderaStage);
            RegisterStageCampfires(kilnCampfire, gloomStage);
            VisibleStage[4] = calderaStage;
            FirstStage[4] = calderaStage;

            Campfire prefabCampfire = campfireRoot.GetComponentInChildren<Campfire>(true);
            // Both wall pairs use segment 3's wallNext as their parking root, or the volcano's
            // wallPrevious when that is null.
            GameObject parkingRoot = map.segments[3].wallNext != null
                ? map.segments[3].wallNext
                : volcano.wallPrevious;
            // The wall is placed at the Campfire component's position inside the new root, falling
            // back to the root's own position.
            FinalAscentBuilder.CreateStageWallPairAt(calderaStage.WallKey, parkingRoot,
                prefabCampfire != null ? prefabCampfire.transform.position : campfireRoot.transform.position,
                FootStatueNear, -30f, volcano.wallPrevious);
            // No Gloom wall pair is created when the kiln variant has no campfire.
            if (kilnCampfire != null)
                FinalAscentBuilder.CreateStageWallPairAt(gloomStage.WallKey, parkingRoot,
                    kilnCampfire.transform.position, FootStatueNear, -30f, volcano.wallPrevious);

            // Start state: Citadel terrain off, Gloom terrain on, Gloom root off
            citadelTerrain.SetActive(false);
            // The Gloom terrain stays active, but the Gloom root, which the Citadel stage also
            // uses, starts off.
            kilnTerrain.SetActive(true);
            gloom.SetActive(false);

            Plugin.Detail($"{Tag}   Segment 4: {volcanoTerrain.name} -> [{campfireRoot.name}] -> " +
                          $"{kilnTerrain.name} -> [{(kilnCampfire != null ? kilnCampfire.name : "-")}] -> " +
                          $"{citadelTerrain.name} -> SUMMIT");
        }

        // English titles; null for anything unmapped.
        private static string TitleOf(Biome.BiomeType biome)
        {
            // The caldera is titled THE KILN, biome type Kiln is titled GLOOM, and Nature is
            // titled THE CITADEL. Any other type returns null, so callers can receive a null
            // Title.
            switch (biome)
            {
                case Biome.BiomeType.Shore: return "SHORE";
                case Biome.BiomeType.Tropics: return "TROPICS";
                case Biome.BiomeType.Roots: return "ROOTS";
                case Biome.BiomeType.Alpine: return "ALPINE";
                case Biome.BiomeType.Mesa: return "MESA";
                case Biome.BiomeType.InnerCaldera: return "THE KILN";
                case Biome.BiomeType.Kiln: return "GLOOM";
                case Biome.BiomeType.Nature: return "THE CITADEL";
                default: return null;
            }
        }

        // The selector's own biome instance for a type
        private static GameObject FindBiomeRoot(BiomeSelector selector, Biome.BiomeType type)
        {
            // Returns the first matching option in selector order, skipping null options and
            // options without a biome parent.
            foreach (BiomeSelector.BiomeOption option in selector.Biomes)
                if (option != null && option.biomeParent != null && option.biomeParent.biomeType == type)
                    return option.biomeParent.gameObject;
            return null;
        }

        // Every campfire under the root points at its stage.
        private static void RegisterStageCampfires(GameObject campfireRoot, FinalAscentStage stage)
        {
            // A null root registers nothing and logs nothing. A campfire already mapped is
            // overwritten by the later registration.
            if (campfireRoot == null) return;
            // includeInactive = true: the campfires may still be inactive
            Campfire[] campfires = campfireRoot.GetComponentsInChildren<Campfire>(true);
            for (int i = 0; i < campfires.Length; i++)
            {
                StageByCampfire[campfires[i]] = stage;
                Plugin.Detail($"{Tag}   Stage campfire registered: '{campfires[i].name}' " +
                              $"(under '{campfireRoot.name}') -> switches to {stage.Next?.Type}");
            }
            if (campfires.Length == 0)
                Plugin.Log.LogError($"{Tag}   '{campfireRoot.name}' contains no Campfire component - " +
                                    "the stage switch can never be triggered.");
        }

        /// <summary>
        /// Shore and every unmapped type fall to Shore. InnerCaldera maps to Caldera here; only
        /// RegisterLoneSegments turns it into Kiln, for index 4 and above.
        /// </summary>
        private static ChainKind KindOf(Biome.BiomeType type)
        {
            switch (type)
            {
                case Biome.BiomeType.Tropics: return ChainKind.Tropics;
                case Biome.BiomeType.Roots: return ChainKind.Roots;
                case Biome.BiomeType.Alpine: return ChainKind.Alpine;
                case Biome.BiomeType.Mesa: return ChainKind.Mesa;
                case Biome.BiomeType.InnerCaldera: return ChainKind.Caldera;
                case Biome.BiomeType.Kiln: return ChainKind.Gloom;
                case Biome.BiomeType.Nature: return ChainKind.Citadel;
                default: return ChainKind.Shore;
            }
        }

        // The biome root for a type, searched over all selectors by biomeParent.biomeType
        private static GameObject RootOf(BiomeSelector[] selectors, Biome.BiomeType type)
        {
            // Selectors are searched in array order, and the first selector holding that biome
            // type wins.
            foreach (BiomeSelector selector in selectors)
            {
                GameObject root = FindBiomeRoot(selector, type);
                if (root != null) return root;
            }
            return null;
        }
    }
}
