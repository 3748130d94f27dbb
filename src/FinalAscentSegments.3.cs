using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent
{
    internal static partial class FinalAscentSegments
    {
        /// <summary>Seconds after a stage switch after which the remaining per-stage work is done in one go
        /// instead of being spread over frames.</summary>
        private const float LateSpawnStageSeconds = 2.5f;

        /// <summary>
        /// Brings the mountain to the state an old room was left in: the stage the group stood on and the
        /// camps it had kindled. False when the key is negative or fits no chain position - the mountain
        /// is then left as the freshly built setup has it.
        /// </summary>
        internal static bool RestoreToStage(int key)
        {
            if (key < 0) return false;

            List<FinalAscentStage> all = new List<FinalAscentStage>(AllStages());
            int target = IndexOfKey(all, key);
            if (target < 0)
            {
                Plugin.Log.LogWarning($"{Tag} Stage state {key} is unknown - the mountain stays as vanilla "
                    + $"set it up.");
                return false;
            }

            // Stages behind the entry are hidden; their dressing is shown and their campfires come on.
            for (int i = 0; i < target; i++)
            {
                var stage = all[i];
                Guard($"leave {stage.Type} behind", () =>
                {
                    HideStage(stage);
                    // A dressing under the root follows the root's children. Only one outside the
                    // root, or with no root, is shown here.
                    if (stage.Dressing != null && (stage.Root == null
                        || !stage.Dressing.transform.IsChildOf(stage.Root.transform)))
                        ShowDressing(stage);
                    // Only ever switch ON.
                    if (stage.Campfire != null && !stage.Campfire.activeInHierarchy)
                    {
                        // A campfire parked under a terrain root comes up WITH it.
                        bool under = false;
                        for (var t = stage.Campfire.transform.parent; t != null; t = t.parent)
                            if (stage.Terrain != null && t.gameObject == stage.Terrain) { under = true; break; }
                        if (under)
                            Plugin.Log.LogWarning($"{Tag}   Campfire '{stage.Campfire.name}' hangs under the "
                                + "terrain - switching it on would restore the whole stage. Stays off.");
                        else
                        {
                            WakeUp(stage.Campfire);
                            Plugin.Log.LogInfo($"{Tag}   Campfire '{stage.Campfire.name}' was off and has been "
                                + "switched on - the group walked past it.");
                        }
                    }
                });
            }
            // The own stage: root, terrain and campfire back on.
            for (int i = target; i <= target; i++)
            {
                var stage = all[i];
                Guard($"show {stage.Type}", () =>
                {
                    if (stage.Root != null) stage.Root.SetActive(true);
                    if (stage.Terrain != null) stage.Terrain.SetActive(true);
                    if (stage.Campfire != null) stage.Campfire.SetActive(true);
                    ShowSolo(stage);
                });
            }

            FinalAscentStage here = all[target];

            // Remember the camps that are burning.
            Guard("record lit campfires", () =>
            {
                // Reset first so camps from an earlier restore are not carried over; the target's
                // own campfire counts as lit too.
                FinalAscentCamps.Reset();
                for (int i = 0; i <= target; i++)
                    if (all[i].Campfire != null)
                        foreach (var fire in all[i].Campfire.GetComponentsInChildren<Campfire>(true))
                            FinalAscentCamps.NoteLit(fire);
                Plugin.Log.LogInfo($"{Tag}   Camp at entry: "
                    + $"'{(FinalAscentCamps.BaseCamp != null ? FinalAscentCamps.BaseCamp.name : "none")}'.");
            });

            Guard("switch biome", () => FinalAscentBiomes.RestoreTo(all, target));
            Guard("light and sky", () => ApplyProfile(here));
            Guard("recheck light", () => RecheckProfile(here));
            // Pushes the transform changes of the switched stages to the physics scene before
            // segment parents and walls are set.
            Guard("sync physics", () => Physics.SyncTransforms());
            Guard("update terrain object", () => HandOverAllSegmentParents(all, target));

            Guard("set fog walls", () => RestoreWalls(all, target));
            Guard("set fog origin", () =>
            {
                // The fog origin is the camp of the stage before the target, the one lit to get
                // here; at the first stage there is none and the fog stays put.
                var firstFire = target > 0 && all[target - 1].Campfire != null
                    ? all[target - 1].Campfire.GetComponentInChildren<Campfire>(true) : null;
                // In a chain build, the fog is left where it is once it has ended.
                if (firstFire != null && (!FinalAscentBuilder.ChainBuild || !FogEnded()))
                    MoveFogToStage(firstFire, here, true);
            });
            Guard("catch up music", () => RestoreAmbience(all, target));

            // The stock is taken once per stage, by the masterclient of a restored room.
            if (FinalAscentContinue.RoomRestored && PhotonNetwork.IsMasterClient && here.ChainIndex > 0 && _stockedKey != key)
            {
                _stockedKey = key;
                Guard("trigger spawners", () => SpawnStageItems(here, false));
                Guard("stock campfire", () => StockCampfire(here));
                Plugin.Log.LogInfo($"{Tag}   Continue: stage {here.Type} stocked (spawners and campfire).");
            }
            // At the front-most state: stock the summit as well, once.
            if (FinalAscentContinue.RoomRestored && PhotonNetwork.IsMasterClient
                && FinalAscentBuilder.ChainBuild && target == all.Count - 1 && !PeakSpawned)
            {
                // From segment index 4 up, the flag is only set here and no summit stock is
                // spawned.
                if (here.SegmentIndex >= 4)
                    PeakSpawned = true;
                else
                    Guard("stock summit", SpawnPeakItems);
            }

            // Filled in chain order, so a segment carrying several stages ends up mapped to the
            // furthest one reached.
            for (int i = 0; i <= target; i++)
                VisibleStage[all[i].SegmentIndex] = all[i];
            FinalAscentCopies.EnterStage(here);

            // Runs last in the restore, so it judges the settled world.
            Guard("park passed stages", () => FinalAscentParking.Apply(here, "restore"));

            BuildGeneration += 1;
            Plugin.Log.LogInfo($"{Tag} Mountain brought to the group's state: {here.Title} "
                + $"(stage {target + 1} of {all.Count}).");
            return true;
        }

        /// <summary>Brings the ambience back to the entry state.</summary>
        private static void RestoreAmbience(List<FinalAscentStage> all, int target)
        {
            var segments = new List<Biome.BiomeType>(all.Count);
            // Both lists keep the order of the chain, so an entry in one belongs to the same
            // position in the other.
            var segmentIndexes = new List<int>(all.Count);
            foreach (var stage in all)
            {
                segments.Add(stage.Type);
                segmentIndexes.Add(stage.SegmentIndex);
            }
            FinalAscentAmbience.ArmForRestore(segments, segmentIndexes, target);
        }

        /// <summary>
        /// Sets the stage walls for the target position and the passed ones, then switches the segment fog
        /// walls so that only the segment of the target stage has its walls on.
        /// </summary>
        private static void RestoreWalls(List<FinalAscentStage> all, int target)
        {
            FinalAscentStage stage = all[target];
            for (int i = 0; i < all.Count; i++)
            {
                var position = all[i];
                if (position.WallKey < 0) continue;
                // Passed stages on the target's segment get the advance state; those on earlier
                // segments get the leave state. Positions after the target are not touched, and a
                // WallKey below zero means the stage has no walls.
                if (i == target)
                    FinalAscentBuilder.StageWallsOnSegmentEnter(position.WallKey);
                else if (i < target)
                {
                    if (position.SegmentIndex == stage.SegmentIndex)
                        FinalAscentBuilder.StageWallsOnStageAdvance(position.WallKey);
                    else
                        FinalAscentBuilder.StageWallsOnSegmentLeave(position.WallKey);
                }
            }

            var handler = Singleton<MapHandler>.Instance;
            if (handler == null || handler.segments == null) return;
            int on = 0, off = 0;
            for (int i = 0; i < handler.segments.Length; i++)
            {
                var segment = handler.segments[i];
                if (segment == null) continue;
                bool standing = i == stage.SegmentIndex;
                Set(segment.wallNext, standing, ref on, ref off);
                // Segment 0 has its previous wall on only while FinalAscentStartCamp is active.
                Set(segment.wallPrevious, standing && (i > 0 || FinalAscentStartCamp.Active), ref on, ref off);
            }
            FinalAscentBuilder.ReapplyMesaBandDrop();
            Plugin.Log.LogInfo($"{Tag}   Fog walls set for segment {stage.SegmentIndex}: "
                + $"{on} on, {off} off.");
        }

        private static void Set(GameObject wall, bool want, ref int on, ref int off)
        {
            if (wall == null) return;
            // Null walls count toward neither total.
            wall.SetActive(want);
            if (want) on++;
            else off++;
        }

        /// <summary>
        /// Restore only: hands every segment of the chain that already exists at entry time its stage's
        /// OWN terrain root.
        /// </summary>
        private static void HandOverAllSegmentParents(List<FinalAscentStage> all, int target)
        {
            var meant = new Dictionary<int, FinalAscentStage>();
            // Later chain positions overwrite earlier ones, so each segment gets the last stage up
            // to the target that stands on it. Example: stages on segments 0, 1, 1 with target 2
            // give segment 1 the terrain of stage 2.
            for (int i = 0; i <= target; i++) meant[all[i].SegmentIndex] = all[i];
            var handler = Singleton<MapHandler>.Instance;
            if (handler == null || handler.segments == null) return;
            foreach (var entry in meant)
            {
                // Segment indexes outside the map's segment array and stages without terrain are
                // skipped.
                if (entry.Key < 0 || entry.Key >= handler.segments.Length || entry.Value.Terrain == null) continue;
                SegmentParentField.SetValue(handler.segments[entry.Key], entry.Value.Terrain);
                Plugin.Detail($"{Tag}   Segment {entry.Key}: terrain object points to "
                    + $"'{entry.Value.Terrain.name}' ({entry.Value.Type}).");
            }
        }

        /// <summary>Switches the walls of every stage of the segment being left.</summary>
        internal static void WallsOnSegmentLeave(int segment)
        {
            for (var stage = Get(FirstStage, segment); stage != null; stage = stage.Next)
                FinalAscentBuilder.StageWallsOnSegmentLeave(stage.WallKey);
        }

        /// <summary>The first stage's own enter wall is indexed by its segment.</summary>
        internal static void WallsOnSegmentEnter(int segment)
        {
            var stage = Get(FirstStage, segment);
            if (stage != null) FinalAscentBuilder.StageWallsOnSegmentEnter(stage.WallKey);
        }

        /// <summary>
        /// Points segmentParent at the terrain of the visible stage standing on the segment being left.
        /// </summary>
        internal static void HandOverSegmentParent(int leavingSegment)
        {
            var handler = Singleton<MapHandler>.Instance;
            if (handler == null || handler.segments == null)
                return;
            if (leavingSegment < 0 || leavingSegment >= handler.segments.Length)
                return;

            FinalAscentStage mine;
            if (!VisibleStage.TryGetValue(leavingSegment, out mine) || mine == null)
                return;
            // ToDeactivate is handed over here, not Terrain as in the restore.
            var terrain = mine.ToDeactivate;
            if (terrain == null) return;
            // A standing stage is quieted before its segment changes hands.
            if (mine.Stays != null)
                QuietStanding(mine);
            FinalAscentSolo.OnLeaveStage(mine);
            SegmentParentField.SetValue(handler.segments[leavingSegment], terrain);
            Plugin.Detail($"{Tag}   Leaving segment {leavingSegment}: segmentParent now points to "
                + $"'{terrain.name}' (visible stage {mine.Type}).");
        }

        /// <summary>
        /// Moves the chain to the next stage: removes the passed stage, brings the next one up and moves
        /// the fog on.
        /// </summary>
        internal static void AdvanceStage(FinalAscentStage stage, Campfire litCampfire)
        {
            if (stage == null || stage.Next == null)
                return;
            // The chain never moves backwards: a call for an older position is a replayed one.
            FinalAscentStage shown;
            // Only the stage shown on this stage's segment is compared; an equal or later chain
            // index there means the step already happened.
            if (VisibleStage.TryGetValue(stage.SegmentIndex, out shown) && shown != null
                && shown.ChainIndex >= stage.Next.ChainIndex)
            {
                Plugin.Log.LogInfo($"{Tag} Stage change to {stage.Next.Type} skipped - "
                    + $"{shown.Type} is already up (replayed call).");
                return;
            }
            var handler = Singleton<MapHandler>.Instance;
            if (handler == null)
                return;
            // The routine runs on the MapHandler, so it stops if that object is destroyed or
            // switched off.
            handler.StartCoroutine(AdvanceRoutine(stage, litCampfire));
        }

        private static IEnumerator AdvanceRoutine(FinalAscentStage stage, Campfire litCampfire)
        {
            FinalAscentStage next = stage.Next;
            var fog = Singleton<OrbFogHandler>.Instance;
            Plugin.Log.LogInfo($"{Tag} Stage change {stage.Type} -> {next.Type}: fog closing in.");

            // Sequence: sphere in -> catch the fog -> stage off -> stage on -> spawns -> reveal.
            if (fog != null)
            {
                Guard("show fog sphere", () => EnsureSphereVisible(fog));
                yield return fog.WaitForFogCatchUp();
                // Realtime, so a paused or slowed game still moves on after the fog has caught up.
                yield return new WaitForSecondsRealtime(1f);
            }

            Guard("old stage off", () => HideStage(stage));
            // One frame lies between hiding the old stage and raising the new one, so the cost of
            // each falls in its own frame.
            yield return null;

            var stopwatch = Stopwatch.StartNew();
            List<GameObject> sleepers = null;
            Guard("new stage on", () =>
            {
                // This must run before the root goes active; afterwards the substeps would already
                // have come on together with it. A null list means nothing was deferred.
                sleepers = FinalAscentBuilder.ChainBuild ? SleepSubsteps(next) : null;
                next.Root.SetActive(true);
                if (next.Terrain != null) next.Terrain.SetActive(true);
                if (next.Campfire != null) next.Campfire.SetActive(true);
                ShowSolo(next);
                if (FinalAscentBuilder.ChainBuild) RetireBehind(next);
                else RetireOlderCampfires(next);
                FinalAscentBuilder.StageWallsOnStageAdvance(stage.WallKey);
                FinalAscentBuilder.StageWallsOnSegmentEnter(next.WallKey);
                Physics.SyncTransforms();
            });
            // Measures only the switch-on block above; it goes into the spawner report.
            double stageOnMs = stopwatch.Elapsed.TotalMilliseconds;
            Plugin.Detail($"{Tag}   {next.Type} active={next.Root.activeInHierarchy}");
            Guard("note stage", () =>
            {
                // The stage is recorded only after it is active, so the replay check in
                // AdvanceStage sees it only once it stands.
                VisibleStage[next.SegmentIndex] = next;
                FinalAscentCopies.EnterStage(next);
            });
            Guard("store state", () => FinalAscentRoom.PublishStage(KeyOf(next), true));
            Guard("switch biome", () => FinalAscentBiomes.EnterStage(stage.Presence, next.Presence));
            Guard("switch light and sky", () => ApplyProfile(next));
            Guard("switch music", () => FinalAscentAmbience.OnStageAdvanced(stage.Type, next.Type));
            Guard("clear old loot", ClearLeftBehind);

            float spawnFrom = Time.realtimeSinceStartup;
            // Deferred parts are woken one slice per frame.
            if (sleepers != null && sleepers.Count > 0)
            {
                int woken = 0, wakeFrames = 0;
                double wakeMs = 0;
                yield return null;
                while (woken < sleepers.Count)
                {
                    bool late = Time.realtimeSinceStartup - spawnFrom > LateSpawnStageSeconds;
                    long sliceStart = Stopwatch.GetTimestamp();
                    bool stepped = false;
                    Guard("wake stage parts", () =>
                    {
                        // Each frame gets 8 ms of waking; once LateSpawnStageSeconds have passed
                        // since spawnFrom, the budget is unlimited and the rest is woken in this
                        // pass.
                        woken = WakeSlice(sleepers, woken, late ? double.PositiveInfinity : 8.0);
                        stepped = true;
                    });
                    // If Guard swallowed an exception, stepped stays false and the rest is woken
                    // without a budget, so the loop still ends and no part stays asleep.
                    if (!stepped)
                        woken = WakeSlice(sleepers, woken, double.PositiveInfinity);
                    wakeFrames++;
                    double sliceMs = (Stopwatch.GetTimestamp() - sliceStart) * 1000.0 / Stopwatch.Frequency;
                    wakeMs += sliceMs;
                    if (woken < sleepers.Count)
                    {
                        // The budget is what this slice had left of the five.
                        Guard("clear old loot", () => DrainLoot(Math.Max(1.0, 5.0 - sliceMs)));
                        yield return null;
                    }
                }
                Guard("sync physics", () => Physics.SyncTransforms());
                Plugin.Log.LogInfo($"{Tag}   {next.Type}: {sleepers.Count} deferred part(s) woken over "
                    + $"{wakeFrames} frame(s), {wakeMs:F0} ms work.");
            }

            // The position's spawners, as resumable passes.
            StageSpawnPass pass = null;
            yield return null;
            Guard("trigger spawners", () => pass = StageSpawnPass.Begin(next,
                next.Root == stage.Root || StockedAhead(next)));
            while ((pass != null && !pass.Done) || LootPending)
            {
                bool late = Time.realtimeSinceStartup - spawnFrom > LateSpawnStageSeconds;
                long sliceStart = Stopwatch.GetTimestamp();
                bool stepped = false;
                Guard("trigger spawners", () =>
                {
                    if (pass != null && !pass.Done) pass.Step(late ? double.PositiveInfinity : 5.0);
                    stepped = true;
                });
                double sliceMs = (Stopwatch.GetTimestamp() - sliceStart) * 1000.0 / Stopwatch.Frequency;
                Guard("clear old loot", () => DrainLoot(late ? double.PositiveInfinity : Math.Max(1.0, 5.0 - sliceMs)));
                // Stops when a step threw (stepped is false) or when neither spawning nor loot is
                // left, so a failing pass cannot loop forever.
                if (!stepped || ((pass == null || pass.Done) && !LootPending)) break;
                yield return null;
            }
            // Nothing of the old stage may remain queued once the new one stands.
            Guard("clear old loot", () => DrainLoot(double.PositiveInfinity));
            Guard("report spawners", () => pass?.Report(stageOnMs));

            yield return FinalAscentParking.ApplyOverFrames(next, "stage change");

            float spawnSpent = Time.realtimeSinceStartup - spawnFrom;
            Guard("stock campfire", () => StockCampfire(next));
            Guard("stock the Citadel ahead", () => StockAhead(next));
            if (FinalAscentBuilder.ChainBuild && next == LastStage)
                Guard("stock summit", SpawnPeakItems);
            Guard("show biome title", () => FinalAscentProgress.ShowStageTitle(next));

            if (fog != null)
            {
                // Minimum spread so the stage is visible past the sphere; the fade out does the rest.
                yield return new WaitForSeconds(Mathf.Max(0f, 0.5f - spawnSpent));
                yield return fog.WaitForReveal();
                Guard("set fog origin", () => MoveFogToStage(litCampfire, next, false));
            }

            // Two seconds later the light mood is checked once more and caught up if needed.
            yield return new WaitForSeconds(2f);
            Guard("check light mood", () =>
            {
                var manager = DayNightManager.instance;
                // Nothing to do when the profile is current or already being blended to, or while
                // the Sleeping Fog is lit; ApplyProfile waits for its end in that case.
                if (manager == null || next.Profile == null
                    || manager.currentProfile == next.Profile || manager.newProfile == next.Profile
                    || FinalAscentGloomBand.Lit)
                    return;
                Plugin.Log.LogWarning($"{Tag}   Light mood is at "
                    + $"'{(manager.currentProfile != null ? manager.currentProfile.name : "-")}' instead of "
                    + $"'{next.Profile.name}' - catching up.");
                ApplyProfile(next);
            });
            Guard("note Citadel light", () => TellCitadelLight(next));

            Plugin.Log.LogInfo($"{Tag} Stage {next.Type} is up.");
            // Saved only after the stage is up, so a restore never returns to a stage that had not
            // finished coming up.
            Guard("save game state", () => FinalAscentContinue.SaveStage(KeyOf(next)));
            // Diagnostics only: probes the wall around the group as the new stage stands.
            if (Plugin.Diagnosing)
            {
                var diagHere = Character.localCharacter;
                FinalAscentWallProbe.Dump(next.Type.ToString(),
                    diagHere != null ? diagHere.Center
                    : next.Campfire != null ? next.Campfire.transform.position : Vector3.zero);
            }
        }

        /// <summary>Takes a passed stage off: a standing stage is quieted, a terrain-only stage loses its
        /// terrain, otherwise every child of the root except the campfire is switched off.</summary>
        private static void HideStage(FinalAscentStage stage)
        {
            if (stage.Stays != null)
                QuietStanding(stage);
            else if (stage.TerrainOnly)
            {
                // One root under the whole terrain line: only the terrain goes, the next stage hangs below the root.
                if (stage.Terrain != null) stage.Terrain.SetActive(false);
                Plugin.Detail($"{Tag}   {stage.Type}: '{(stage.Terrain != null ? stage.Terrain.name : "-")}' off, "
                    + $"root '{stage.Root.name}' stays (next stage hangs below it).");
            }
            else
            {
                Transform t = stage.Root.transform;
                // Only direct children are switched off. The campfire is spared only when it is a
                // direct child of the root.
                for (int i = 0; i < t.childCount; i++)
                {
                    GameObject child = t.GetChild(i).gameObject;
                    if (stage.Campfire != null && child == stage.Campfire) continue;
                    child.SetActive(false);
                }
                Plugin.Detail($"{Tag}   {stage.Type}: terrain and weather off, "
                    + $"'{(stage.Campfire != null ? stage.Campfire.name : "-")}' stays up.");
            }
            FinalAscentSolo.OnLeaveStage(stage);
        }

        /// <summary>
        /// Puts the active enabling substeps of an inactive stage root to sleep before the switch, so they
        /// can be woken over several frames afterwards. The campfire and the terrain's own ancestors are left alone.
        /// </summary>
        private static System.Collections.Generic.List<GameObject> SleepSubsteps(FinalAscentStage next)
        {
            if (next.Solo) return null;
            // The inactive root is preferred, then an inactive terrain. If both are already
            // active, the list is null and nothing is deferred.
            GameObject root = next.Root != null && !next.Root.activeInHierarchy ? next.Root
                : next.Terrain != null && !next.Terrain.activeInHierarchy ? next.Terrain : null;
            if (root == null) return null;
            Transform campfire = next.Campfire != null ? next.Campfire.transform : null;
            Transform anchor = next.Terrain != null ? next.Terrain.transform : null;
            var parts = new System.Collections.Generic.List<GameObject>();
            foreach (var substep in root.GetComponentsInChildren<EnablingSubstep>(true))
            {
                if (substep == null || !substep.gameObject.activeSelf) continue;
                // Substeps inside the campfire or containing it stay awake, so the camp is up
                // right at the switch.
                if (campfire != null && (substep.transform.IsChildOf(campfire) || campfire.IsChildOf(substep.transform))) continue;
                // Sleeping an ancestor of the terrain would take the walkable surface off.
                if (anchor != null && anchor.IsChildOf(substep.transform)) continue;
                parts.Add(substep.gameObject);
            }
            foreach (var part in parts)
            {
                try { part.SetActive(false); }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"{Tag}   Deferred part could not be put to sleep: {exception.Message}");
                }
            }
            return parts;
        }

        /// <summary>Wakes deferred parts one by one until the slice budget is spent or all are up.</summary>
        private static int WakeSlice(List<GameObject> parts, int from, double budgetMs)
        {
            var stopwatch = Stopwatch.StartNew();
            int i = from;
            while (i < parts.Count)
            {
                var part = parts[i++];
                try { if (part != null) part.SetActive(true); }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning($"{Tag}   Deferred part could not be woken: {exception.Message}");
                }
                // The budget is checked only after a part is woken, so every call wakes at least
                // one part and the caller's loop always makes progress.
                if (stopwatch.Elapsed.TotalMilliseconds >= budgetMs) break;
            }
            // The index of the next part still asleep; parts that are null or fail to wake are
            // counted as done.
            return i;
        }

        /// <summary>Brings the parts of a solo stage's root back on that are not hidden on purpose.</summary>
        private static void ShowSolo(FinalAscentStage stage)
        {
            if (stage == null || !stage.Solo || stage.Root == null) return;
            WakeUp(stage.Terrain);
            Transform t = stage.Root.transform;
            int back = 0;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                // Only direct children that are off and not under a part hidden on purpose come
                // back; their own children keep their state.
                if (!child.gameObject.activeSelf && !FinalAscentSolo.UnderHidden(child))
                { child.gameObject.SetActive(true); back++; }
            }
            if (back > 0)
                Plugin.Detail($"{Tag}   Solo {stage.Kind} slot {stage.Ordinal}: {back} part(s) of root "
                    + $"'{t.name}' back on.");
        }

        // --- environment ------------------------------------------------------------------

        /// <summary>Checks the light mood again a few seconds after a restore.</summary>
        private static void RecheckProfile(FinalAscentStage stage)
        {
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(RecheckLater(stage));
        }

        private static IEnumerator RecheckLater(FinalAscentStage stage)
        {
            // The delays add up: the checks fall 3 s and 9 s after the restore.
            foreach (float delay in new float[] { 3f, 6f })
            {
                yield return new WaitForSecondsRealtime(delay);
                var manager = DayNightManager.instance;
                if (manager == null || stage.Profile == null
                    || manager.currentProfile == stage.Profile || manager.newProfile == stage.Profile
                    || FinalAscentGloomBand.Lit)
                    continue;
                Plugin.Log.LogWarning($"{Tag} After the restore the light mood was at "
                    + $"'{(manager.currentProfile != null ? manager.currentProfile.name : "-")}' instead of "
                    + $"'{stage.Profile.name}' - caught up.");
                ApplyProfile(stage);
            }
        }

        /// <summary>Logs the height fog and sky state the viewer sees on entering a Citadel stage.</summary>
        private static void TellCitadelLight(FinalAscentStage stage)
        {
            var viewer = Character.observedCharacter;
            var manager = DayNightManager.instance;
            if (stage == null || stage.Kind != ChainKind.Citadel || viewer == null || manager == null)
                return;
            // Log only. The distance printed is the viewer's height minus the fog height, so a
            // negative value puts the viewer below it.
            float fogAmount = Shader.GetGlobalFloat("HeightFogAmount");
            float fogHeight = Shader.GetGlobalFloat("HeightFogHeight");
            Plugin.Log.LogInfo($"{Tag} Citadel light at the entry: height fog {fogAmount:F2} at y {fogHeight:F1} "
                + $"(viewer y {viewer.Center.y:F1}, "
                + $"{viewer.Center.y - fogHeight:F1} m above it), sky blend {manager.specialDaySkyBlend:F2}, "
                + $"sun blend {manager.specialDaySunBlend:F2}, "
                + $"profile '{(manager.currentProfile != null ? manager.currentProfile.name : "-")}'.");
        }

        /// <summary>Blends to the stage's light profile and lifts the height fog to the stage's offset.</summary>
        private static void ApplyProfile(FinalAscentStage stage)
        {
            if (DayNightManager.instance == null)
            {
                Plugin.Log.LogWarning($"{Tag}   No DayNightManager - light stays as it is.");
                return;
            }
            if (stage.Profile == null)
            {
                Plugin.Log.LogWarning($"{Tag}   {stage.Type} has no DayNightProfile assigned.");
                return;
            }
            // The height fog lift is set even while the Sleeping Fog holds back the light profile.
            FinalAscentBuilder.HeightFog.SetLift(stage.Offset.y, stage.Type.ToString());
            if (FinalAscentGloomBand.Lit)
            {
                Plugin.Detail($"{Tag}   Light mood '{stage.Profile.name}' waits for the end of the Sleeping Fog.");
                return;
            }
            DayNightManager.instance.BlendProfiles(stage.Profile);
            var running = DayNightManager.instance.currentProfile;
            Plugin.Detail($"{Tag}   Light mood '{stage.Profile.name}' for {stage.Type} "
                + $"(sun {stage.Profile.sunIntensity:F1}); previously running: "
                + $"'{(running != null ? running.name : "-")}'.");
        }

        /// <summary>
        /// Watches the stock camp of the first stage until it is lit. Masterclient only, and not in a
        /// restored room.
        /// </summary>
        private static void WatchStartCamp()
        {
            var firstStage = FirstOf(0);
            var fire = firstStage != null ? firstStage.Campfire : null;
            // _startCampWatched keeps a second call from starting a second watcher on the same
            // camp; StrippedCamp is never watched.
            if (fire == null || fire == StrippedCamp || fire == _startCampWatched) return;
            if (!PhotonNetwork.IsMasterClient || FinalAscentContinue.RoomRestored || Plugin.Instance == null) return;
            _startCampWatched = fire;
            Plugin.Instance.StartCoroutine(FinalAscentCampfireFood.WatchUntilLit(fire, false));
        }

        /// <summary>
        /// Stocks the start when the room stands at the first stage of the chain build.
        /// </summary>
        internal static void StockFreshStart(int standing)
        {
            var firstStage = FirstOf(0);
            // Only a chain build whose room stands at the first stage's key is stocked.
            if (!FinalAscentBuilder.ChainBuild || firstStage == null || standing != KeyOf(firstStage))
                return;
            Guard("stock start root", StockStartRoot);
            Guard("stock start summit", StockStartSummit);
            Guard("watch start camp", WatchStartCamp);
        }

        /// <summary>Sets up the start of the chain build: the first mood, the first stage's camp and its stock.</summary>
        internal static void ApplyStartMood()
        {
            if (FinalAscentBuilder.ChainBuild)
            {
                Guard("start mood", BlendFirstMood);
                Guard("first stage camp", WakeFirstStage);
                Guard("stock start root", StockStartRoot);
                Guard("stock start summit", StockStartSummit);
                Guard("watch start camp", WatchStartCamp);
            }
        }
    }
}
