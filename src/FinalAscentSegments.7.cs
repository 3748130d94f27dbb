/*
 * Drives the staged climb while it runs: it records how far the fog reaches past the last camp,
 * runs each stage's item spawners on the host in time slices, turns campfire lighting into stage
 * advances, keeps MapHandler's biome list to the biomes in reach, and moves the start threshold of
 * fog spheres of grown stages. The Light_Rpc prefix decides for each campfire whether the stock
 * segment change stays, is dropped, ends the chain or becomes a stage advance, and the postfix
 * calls AdvanceStage after the original has run. FinalAscentBiomes must capture a MapHandler
 * first; until then Apply and RestoreAll return early. A StageSpawnPass is made with Begin and
 * driven by Step calls until Done, then Report logs it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Debug = UnityEngine.Debug;

namespace TrueFinalAscent
{
    /// <summary>
    /// The machinery that stacks the stages and plays them in order.
    /// </summary>
    internal static partial class FinalAscentSegments
    {
        /// Fog ends just past the last camp; the last Progress Point of the summit is the peak's.
        internal static void NotePeakApproach(MountainProgressHandler progress)
        {
            // Cleared first, so every early return below leaves no fog end from an earlier run.
            CampFogZ = null;
            Vector3? origin = FireOf(StrippedCamp);
            // With no stripped camp fire, a chain that ends in a Nadir not going down uses the
            // last exit moved by the nadir's walk offset: exit (0,0,100), NadirCamp (0,0,10) and
            // NadirWalkEnd (0,0,30) give (0,0,120).
            if (!origin.HasValue && FinalAscentChain.Last == ChainKind.Nadir && !FinalAscentChain.LastDown)
                origin = FinalAscentChain.ExitAt(FinalAscentChain.Run.Count - 1)
                    - FinalAscentChain.NadirCamp + FinalAscentChain.NadirWalkEnd;
            // Without an origin or progress points, CampFogZ stays null.
            if (!origin.HasValue || progress?.progressPoints == null) return;
            // The fog ends 2 units past the camp in z, so a fire at z 450 gives 452.
            CampFogZ = origin.Value.z + 2f;
            string peak = "?";
            // Each Peak point overwrites the last, so the log shows the last one in the list, or
            // "?" if there is none.
            foreach (MountainProgressHandler.ProgressPoint point in progress.progressPoints)
                if (point?.transform != null && point.biome == Biome.BiomeType.Peak)
                    peak = FinalAscentBuilder.Fmt(point.transform.position);
            Plugin.Log.LogInfo($"{Tag} Builder: fog ends past z {CampFogZ.Value:F1} (last camp), PEAK title with the summit stinger at {peak}.");
        }

        /// <summary>
        /// Reflection handles on private game members; AccessTools gives null for any member the
        /// game lacks.
        /// </summary>
        private static readonly FieldInfo SegmentParentField = AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentParent");
        private static readonly FieldInfo SegmentCampfireField = AccessTools.Field(typeof(MapHandler.MapSegment), "_segmentCampfire");
        private static readonly FieldInfo DayNightProfileField = AccessTools.Field(typeof(MapHandler.MapSegment), "_dayNightProfile");
        private static readonly MethodInfo SpawnCampfireItemsMethod = AccessTools.Method(typeof(MapHandler), "SpawnCampfireItems");

        private static readonly Dictionary<int, FinalAscentStage> VisibleStage = new Dictionary<int, FinalAscentStage>();

        /// Segment index to the first of its stages.
        private static readonly Dictionary<int, FinalAscentStage> FirstStage = new Dictionary<int, FinalAscentStage>();

        /// The stage each prebuilt campfire counts for.
        private static readonly Dictionary<Campfire, FinalAscentStage> StageByCampfire = new Dictionary<Campfire, FinalAscentStage>();

        private static readonly HashSet<Campfire> GroupExitFires = new HashSet<Campfire>();

        /// Campfires that conclude the chain.
        private static readonly HashSet<Campfire> TerminalFires = new HashSet<Campfire>();

        private static int _stockedKey = -1;

        private static readonly List<GameObject> ReparentedCampfires = new List<GameObject>();

        /// <summary>
        /// Live handle on MapHandler's list of views; StageSpawnPass appends every view a spawner
        /// returns to it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MapHandler, List<PhotonView>> LeftBehind =
            AccessTools.FieldRefAccess<MapHandler, List<PhotonView>>("viewsToDestoryIfNotAlreadyWhenSwitchingSegments");
        private static readonly Queue<PhotonView> LootQueue = new Queue<PhotonView>();
        private static readonly List<PhotonView> GroupLoot = new List<PhotonView>();

        /// <summary>
        /// Takes whichever of the two PhotonView fields exists, and null if neither does.
        /// </summary>
        private static readonly FieldInfo SceneViewIdField = AccessTools.Field(typeof(PhotonView), "sceneViewId")
                                                             ?? AccessTools.Field(typeof(PhotonView), "viewIdField");
        private static readonly Dictionary<int, int> EarlyRocks = new Dictionary<int, int>();
        internal static readonly List<LavaRising> Frozen = new List<LavaRising>();

        /// Fog spheres of grown stages.
        private static readonly Dictionary<FogSphereOrigin, Vector3> GrownFog = new Dictionary<FogSphereOrigin, Vector3>();

        private static readonly FieldInfo InitialSpawnedField = AccessTools.Field(typeof(MapHandler), "hasSpawnedInitialSpawners");
        private static readonly FieldInfo FogOriginsField = AccessTools.Field(typeof(OrbFogHandler), "origins");

        /// <summary>
        /// Statue and Bags start as fixed offsets, StatueSpot is null until set, and After starts
        /// empty.
        /// </summary>
        private sealed class CampSeat
        {
            internal Transform Hidden;
            internal Vector3? StatueSpot;
            internal Vector3 Statue = new Vector3(12f, 0f, -3f);
            internal Vector3[] Bags = { new Vector3(-5f, 0f, -3f), new Vector3(-3f, 0f, 5f) };
            internal readonly List<Transform> After = new List<Transform>();
        }

        /// The host's spawner pass over one stage, run in time slices over several frames.
        private sealed class StageSpawnPass
        {
            /// <summary>
            /// Stage whose spawners this pass runs; it also names the stage in the logs.
            /// </summary>
            private FinalAscentStage _stage;
            private ISpawner[] _spawners;
            /// <summary>
            /// MapHandler's left-behind list, read once at Begin; null when no MapHandler was
            /// found.
            /// </summary>
            private List<PhotonView> _left;
            /// <summary>
            /// Campfire roots; any spawner under one of them is skipped and counted in _fireside.
            /// </summary>
            private List<Transform> _fires;
            /// <summary>
            /// Index of the next spawner to run; each slice resumes here.
            /// </summary>
            private int _next;
            private int _ok;
            private int _failed;
            private int _fireside;
            private int _slices;
            private int _firstFrame;
            private int _lastFrame;
            private double _workMs;
            private double _collectMs;
            private double _maxSliceMs;
            private bool _rushed;
            private bool _hostLost;
            /// <summary>
            /// The pass's own Random state, saved between slices so that frames in between neither
            /// use nor disturb it.
            /// </summary>
            private UnityEngine.Random.State _rng;

            /// <summary>
            /// An empty spawner array is Done at once, so Step does nothing and Report shows zero
            /// counts.
            /// </summary>
            internal bool Done => _next >= _spawners.Length;

            internal static StageSpawnPass Begin(FinalAscentStage stage, bool terrainOnly)
            {
                // Only the host spawns; callers get null on every other client and must handle it.
                if (!PhotonNetwork.IsMasterClient)
                    return null;
                long started = Stopwatch.GetTimestamp();
                // The terrain is used only when asked for and when the stage has one; otherwise
                // the whole stage root is searched.
                GameObject root = terrainOnly && stage.Terrain != null ? stage.Terrain : stage.Root;
                MapHandler map = Singleton<MapHandler>.Instance;
                // Spawners on inactive objects are not collected, as GetComponentsInChildren
                // leaves them out by default.
                return new StageSpawnPass
                {
                    _stage = stage,
                    _spawners = root.GetComponentsInChildren<ISpawner>(),
                    _left = map != null ? LeftBehind(map) : null,
                    _fires = CampfireRoots(map),
                    _firstFrame = Time.frameCount,
                    _rng = UnityEngine.Random.state,
                    _collectMs = (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency
                };
            }

            internal void Step(double budgetMs)
            {
                if (Done)
                    return;
                // If the host changes mid-pass, the rest is dropped by moving _next to the end,
                // and Report notes it.
                if (!PhotonNetwork.IsMasterClient)
                {
                    _hostLost = true;
                    _next = _spawners.Length;
                    return;
                }
                Stopwatch clock = Stopwatch.StartNew();
                // Swaps in the pass's Random state for the slice and keeps the caller's to put
                // back afterwards.
                UnityEngine.Random.State outer = UnityEngine.Random.state;
                UnityEngine.Random.state = _rng;
                try
                {
                    // RunSlice is given the budget and a clock reading and returns the index to
                    // resume from.
                    _next = RunSlice(_next, _spawners.Length, budgetMs, () => clock.Elapsed.TotalMilliseconds, SpawnOne);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"{Tag}   Spawner pass for {_stage.Type} broke off at {_next}/{_spawners.Length}: {e.Message}");
                    // One throw that escapes ends the whole pass, not only the current spawner.
                    _next = _spawners.Length;
                }
                finally
                {
                    _rng = UnityEngine.Random.state;
                    // The caller's state comes back only between slices; once Done, the global
                    // generator goes on from the pass's state.
                    UnityEngine.Random.state = Done ? _rng : outer;
                }
                double spent = clock.Elapsed.TotalMilliseconds;
                _workMs += spent;
                _maxSliceMs = Math.Max(_maxSliceMs, spent);
                _slices++;
                _lastFrame = Time.frameCount;
                // An infinite budget after earlier slices means the rest was finished in one go.
                _rushed |= double.IsPositiveInfinity(budgetMs) && _slices > 1;
            }

            private void SpawnOne(int index)
            {
                ISpawner spawner = _spawners[index];
                UnityEngine.Object unityObject = spawner as UnityEngine.Object;
                // A C# reference to a destroyed Unity object compares equal to null only through
                // Unity's operator, so this catches destroyed spawners and counts them as failed.
                if (!ReferenceEquals(unityObject, null) && unityObject == null)
                {
                    _failed++;
                    return;
                }
                if (spawner is Component component && UnderAny(component.transform, _fires))
                {
                    _fireside++;
                    return;
                }
                try
                {
                    // Spawned views join MapHandler's left-behind list only when both exist.
                    List<PhotonView> views = spawner.TrySpawnItems();
                    if (views != null && _left != null)
                        _left.AddRange(views);
                    _ok++;
                }
                catch (Exception e)
                {
                    _failed++;
                    // Every failure is counted, but only the first three are logged.
                    if (_failed <= 3)
                        Plugin.Log.LogWarning($"{Tag}   Spawner {spawner.GetType().Name} throws: {e.Message}");
                }
            }

            /// <summary>
            /// A negative stageOnMs leaves the stage-on time out of the line.
            /// </summary>
            internal void Report(double stageOnMs)
            {
                string timing = _slices <= 1
                    ? $"one frame, {_workMs:F0} ms"
                    : $"{_slices} slices over {_lastFrame - _firstFrame + 1} frames, {_workMs:F0} ms work (largest slice "
                      + $"{_maxSliceMs:F1} ms{(_rushed ? ", rest in one go" : "")})";
                Plugin.Log.LogInfo($"{Tag}   Spawners for {_stage.Type}: {_ok} ok, {_failed} failed, {_fireside} skipped at the campfire; "
                                   + $"collecting {_spawners.Length} spawners took {_collectMs:F1} ms; "
                                   + timing
                                   + (stageOnMs >= 0d ? $"; stage on in {stageOnMs:F0} ms" : "")
                                   + (_hostLost ? "; host changed, pass ended" : "")
                                   + ".");
            }
        }
    }

    /// <summary>
    /// Lighting a campfire of the chain advances to its stage instead of the stock segment change.
    /// Rest and island grills change nothing, a group exit keeps the stock change, and a terminal
    /// campfire ends the chain.
    /// </summary>
    [HarmonyPatch(typeof(Campfire), "Light_Rpc")]
    [HarmonyAfter("othermodder.Healing_Campfires")]
    internal static class FinalAscentStageCampfirePatch
    {
        /// <summary>
        /// Gives null when the field is missing or when building the accessor throws, so the
        /// postfix simply skips the reset.
        /// </summary>
        private static AccessTools.FieldRef<Campfire, bool> MoraleField()
        {
            try
            {
                return AccessTools.Field(typeof(Campfire), "skipMoraleBoost") != null
                    ? AccessTools.FieldRefAccess<Campfire, bool>("skipMoraleBoost")
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// Null on game versions that lack the field.
        private static readonly AccessTools.FieldRef<Campfire, bool> SkipMorale = MoraleField();

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix; Flipped is set only when
        /// updateSegment was true on entry and false afterwards.
        /// </summary>
        private static void Prefix(Campfire __instance, ref bool updateSegment,
            out State __state)
        {
            __state = default;
            bool asked = updateSegment;
            Pick(__instance, ref updateSegment, ref __state.Stage);
            __state.Flipped = asked && !updateSegment;
        }

        /// <summary>
        /// The checks go in order: inactive mod, island or rest grill, terminal fire without a
        /// change, a change for a fire outside any stage, and finally a stage fire. Only the last
        /// case sets picked, and only when the lighting asked for a change.
        /// </summary>
        private static void Pick(Campfire __instance, ref bool updateSegment, ref FinalAscentStage picked)
        {
            picked = null;
            if (!FinalAscent.Active)
                return;
            bool island = FinalAscentRestGrill.IsIsland(__instance);
            if (island || FinalAscentGrow.IsRestPart(__instance.transform))
            {
                // Island and rest grills never change segment and never advance a stage.
                updateSegment = false;
                PhotonView view = __instance.GetComponent<PhotonView>();
                Plugin.Log.LogInfo($"[FinalAscent] {(island ? "Island" : "Rest")} grill '{__instance.name}' lit (view {(view != null ? view.ViewID : 0)}).");
                return;
            }
            FinalAscentCamps.NoteLit(__instance);
            bool stageFire = FinalAscentSegments.TryGetStage(__instance, out FinalAscentStage stage);
            Plugin.Log.LogInfo($"[FinalAscent] Campfire '{__instance.name}' lit: updateSegment={updateSegment}, stageFire={stageFire}, "
                               + $"advanceToSegment={__instance.advanceToSegment}; look: "
                               + FinalAscentCampfireFood.LookCensus(__instance));
            // A terminal campfire ends the chain even when the lighting asked for no segment
            // change.
            if (!updateSegment && FinalAscentBuilder.ChainBuild && FinalAscentSegments.IsTerminal(__instance))
            {
                FinalAscentSegments.EndOfChain();
                return;
            }
            if (updateSegment && !stageFire && FinalAscentBuilder.ChainBuild)
            {
                // Returning here keeps updateSegment true, so the stock segment change goes ahead.
                if (FinalAscentSegments.IsGroupExit(__instance))
                    return;
                updateSegment = false;
                if (FinalAscentSegments.IsTerminal(__instance))
                {
                    FinalAscentSegments.EndOfChain();
                    return;
                }
                Plugin.Log.LogWarning($"[FinalAscent] Campfire '{__instance.name}' belongs to no stage of the chain - no segment change.");
            }
            // A stage fire lit without a change request does not advance either.
            if (!updateSegment || !stageFire)
                return;
            // The stock change is swapped for the stage advance, which the postfix runs.
            updateSegment = false;
            picked = stage;
        }

        private static void Postfix(Campfire __instance, State __state)
        {
            if (__state.Flipped && SkipMorale != null)
            {
                try
                {
                    // Resets the morale-skip field after the original method has run; any throw is
                    // swallowed so lighting is never broken.
                    SkipMorale(__instance) = false;
                }
                catch (Exception)
                {
                }
            }
            // The advance runs only after Light_Rpc has finished.
            if (__state.Stage != null)
                FinalAscentSegments.AdvanceStage(__state.Stage, __instance);
        }

        internal struct State
        {
            /// The stage the lit campfire advances to.
            internal FinalAscentStage Stage;
            /// The lighting asked for a segment change that was taken away here; the morale boost still runs.
            internal bool Flipped;
        }
    }

    /// <summary>
    /// Keeps MapHandler's biome list to the biomes the party can be in right now: the start's,
    /// the next stage's and the ones entered since, while the others are hidden.
    /// </summary>
    internal static class FinalAscentBiomes
    {
        /// <summary>
        /// Distinct biomes of the captured list, in first-seen order; Apply rebuilds the game's
        /// list in this order.
        /// </summary>
        private static readonly List<Biome.BiomeType> All = new List<Biome.BiomeType>();
        /// <summary>
        /// Biomes kept out of the game's list; Shore is never added by Step or LeaveGroup.
        /// </summary>
        private static readonly HashSet<Biome.BiomeType> Hidden = new HashSet<Biome.BiomeType>();

        private const string Tag = "[FinalAscent]";

        internal static void Capture(MapHandler map)
        {
            All.Clear();
            Hidden.Clear();
            // Without a map or a biome list both sets stay empty, and Apply and RestoreAll then do
            // nothing.
            if (map?.biomes == null)
                return;
            foreach (Biome.BiomeType biome in map.biomes)
                if (!All.Contains(biome))
                    All.Add(biome);
            HideAllButStart();
            Apply();
        }

        private static void HideAllButStart()
        {
            // Shore and Tropics by default; in a chain build the Presence of the first stage of
            // groups 0 and 1, with Shore for a group that has none.
            Biome.BiomeType start = Biome.BiomeType.Shore;
            Biome.BiomeType second = Biome.BiomeType.Tropics;
            if (FinalAscentBuilder.ChainBuild)
            {
                FinalAscentStage first = FinalAscentSegments.FirstOf(0);
                FinalAscentStage next = FinalAscentSegments.FirstOf(1);
                start = first != null ? first.Presence : Biome.BiomeType.Shore;
                second = next != null ? next.Presence : Biome.BiomeType.Shore;
            }
            foreach (Biome.BiomeType biome in All)
                if (biome != Biome.BiomeType.Shore && biome != start && biome != second)
                    Hidden.Add(biome);
        }

        internal static void EnterStage(Biome.BiomeType from, Biome.BiomeType to)
        {
            if (Step(from, to))
                Apply();
        }

        private static bool Step(Biome.BiomeType from, Biome.BiomeType to)
        {
            // The same biome means nothing changes, and the false return makes EnterStage skip
            // Apply.
            if (from == to)
                return false;
            Hidden.Remove(to);
            // The biome left is hidden unless it is Shore, which stays visible.
            if (from != Biome.BiomeType.Shore)
                Hidden.Add(from);
            return true;
        }

        /// <summary>
        /// Rebuilds Hidden from the start state by replaying stages 1 through target. With segments
        /// [0,0,1,1] and target 3, stage 1 steps within group 0, stage 2 leaves for group 1 without
        /// a step, and stage 3 steps within group 1.
        /// </summary>
        internal static void RestoreTo(List<FinalAscentStage> all, int target)
        {
            Hidden.Clear();
            HideAllButStart();
            for (int i = 1; i <= target && i < all.Count; i++)
            {
                if (all[i].SegmentIndex != all[i - 1].SegmentIndex)
                {
                    // In a chain build the group switch alone sets the biomes for that stage, so
                    // its Step is skipped.
                    if (FinalAscentBuilder.ChainBuild)
                    {
                        LeaveGroup(all[i].SegmentIndex);
                        continue;
                    }
                    Leave((Segment)all[i].SegmentIndex);
                }
                Step(all[i - 1].Presence, all[i].Presence);
            }
            Apply();
        }

        internal static void LeaveSegment(Segment entering)
        {
            if (Leave(entering))
                Apply();
        }

        internal static void EnterGroup(int group)
        {
            LeaveGroup(group);
            Apply();
        }

        private static void LeaveGroup(int group)
        {
            // If the group before has no first stage, the loop does nothing and only the entering
            // biome is unhidden.
            FinalAscentStage entering = FinalAscentSegments.FirstOf(group);
            for (FinalAscentStage stage = FinalAscentSegments.FirstOf(group - 1); stage != null; stage = stage.Next)
            {
                // Follows Next links from the first stage of the group before; each Presence other
                // than Shore and the entering one is hidden.
                if (stage.Presence == Biome.BiomeType.Shore)
                    continue;
                if (entering == null || stage.Presence != entering.Presence)
                    Hidden.Add(stage.Presence);
            }
            if (entering != null)
                Hidden.Remove(entering.Presence);
        }

        /// <summary>
        /// A fixed table for the stock segments; any other segment returns false, so LeaveSegment
        /// does not reapply.
        /// </summary>
        private static bool Leave(Segment entering)
        {
            switch (entering)
            {
                case Segment.Tropics:
                    Hidden.Remove(Biome.BiomeType.Tropics);
                    break;
                case Segment.Alpine:
                    Hidden.Remove(Biome.BiomeType.Alpine);
                    Hidden.Add(Biome.BiomeType.Tropics);
                    Hidden.Add(Biome.BiomeType.Roots);
                    break;
                case Segment.Caldera:
                    Hidden.Remove(Biome.BiomeType.Volcano);
                    Hidden.Add(Biome.BiomeType.Alpine);
                    Hidden.Add(Biome.BiomeType.Mesa);
                    break;
                // The Kiln only unhides Volcano and hides nothing.
                case Segment.TheKiln:
                    Hidden.Remove(Biome.BiomeType.Volcano);
                    break;
                default:
                    return false;
            }
            return true;
        }

        internal static void RestoreAll()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            // Does nothing until Capture has filled All, so the game's list is never wiped.
            if (map == null || All.Count == 0)
                return;
            map.biomes.Clear();
            map.biomes.AddRange(All);
        }

        internal static void Apply()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            if (map == null || All.Count == 0)
                return;
            map.biomes.Clear();
            // Filters All rather than editing the game's list in place, so hidden biomes can come
            // back in their first order.
            foreach (Biome.BiomeType biome in All)
                if (!Hidden.Contains(biome))
                    map.biomes.Add(biome);
            Plugin.Detail($"{Tag}   Counts as present: " + string.Join(", ", map.biomes));
        }
    }

    /// <summary>
    /// When a fog sphere of a grown stage starts, its start threshold is set to a share of the way
    /// from the lowest living climber toward the sphere's place before the grow, so the fog does not
    /// start burning inside the terrain the stage was grown into.
    /// </summary>
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.InitNewSphere))]
    [HarmonyPriority(Priority.Low)]
    internal static class FinalAscentGrownFogThreshold
    {
        /// <summary>
        /// Threshold sits this share of the way from the lowest climber toward the sphere.
        /// </summary>
        private const float Share = 0.18f;

        private static void Postfix(OrbFogHandler __instance, FogSphereOrigin newOrigin)
        {
            // Applies only to spheres recorded as grown, while the mod is active, with a local
            // character, and when the sphere's height is not excluded.
            if (!FinalAscentSegments.GrownFogOf(newOrigin, out Vector3 grown)
                || !FinalAscent.Active || Character.localCharacter == null
                || FinalAscentNever.Fog(newOrigin.moveOnHeight))
                return;
            // MaxValue marks "no climber found"; the y and z minima may come from different
            // characters.
            float cy = float.MaxValue;
            float cz = float.MaxValue;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.data.dead || character.isBot || character.isZombie || character.isScoutmaster)
                    continue;
                cy = Mathf.Min(cy, character.Center.y);
                cz = Mathf.Min(cz, character.Center.z);
            }
            // With no living climber the game's thresholds stay as they are.
            if (cy == float.MaxValue)
                return;
            // Takes the stored grow offset off the sphere's current place.
            Vector3 toSphere = newOrigin.transform.position - grown;
            float startY = __instance.currentStartHeight;
            float startZ = __instance.currentStartForward;
            // Past the descent the fog never reaches the climbing party.
            __instance.currentStartHeight = FinalAscentDescent.Passed(newOrigin.moveOnHeight)
                ? float.NegativeInfinity
                : Mathf.Max(cy + Share * (toSphere.y - cy), cy);
            // Forward has no lower bound: a lowest z of 200 and a sphere at 1,200 give 380.
            __instance.currentStartForward = cz + Share * (toSphere.z - cz);
            Plugin.Log.LogInfo($"[FinalAscent] Fog threshold '{newOrigin.name}' of a grown stage at 100 %: "
                               + $"y={startY:F0} z={startZ:F0} -> y={__instance.currentStartHeight:F0} "
                               + $"z={__instance.currentStartForward:F0} (grown {FinalAscentBuilder.Fmt(grown)}).");
        }
    }
}
