/*
 * Redirects one-per-match game singletons toward the stage the climber is in once the chain
 * duplicates or solos stages. EnterStage is the per-stage hook: it runs the segment and solo
 * hooks, then repoints the Citadel marker, the Volcano cone and the Roots wind. AmbienceAudio
 * objects land on a shelf in Start and are pointed at the current stage right away, so objects
 * that start later still match. References to two private AmbienceAudio fields are resolved once
 * when the class initializes; a null reference turns that repointing off. Spiders register with
 * their own biome copy's manager, and a prefix on CheckReached holds back points of stages ahead
 * of the climber.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Everything vanilla decided once per match that now appears several times: the mountain's
    /// reached checkpoints (see <see cref="StagePointGate"/>), the Citadel's and the Volcano's
    /// ambience pointers, the Roots windstorm's and the spiders' managers.
    ///
    /// The patches below do nothing unless the chain actually repeats or solos a stage.
    /// </summary>
    internal static class FinalAscentCopies
    {
        /// <summary>
        /// True only in a chain build whose chain holds copies; it gates the Roots, spider and
        /// repeated-gloom paths.
        /// </summary>
        private static bool On => FinalAscentBuilder.ChainBuild && FinalAscentChain.HasCopies;

        private static bool SoloChain => FinalAscentBuilder.ChainBuild && FinalAscentChain.HasSolo(FinalAscentChain.Run);

        /// <summary>
        /// FieldRefAccess throws when the field is absent; null is returned instead, and every
        /// caller checks for it before use.
        /// </summary>
        private static AccessTools.FieldRef<AmbienceAudio, CitadelAmbience> CitadelField()
        {
            try
            {
                return AccessTools.FieldRefAccess<AmbienceAudio, CitadelAmbience>("_citadelAmbience");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[FinalAscent] AmbienceAudio._citadelAmbience not found ({e.Message}) - repeated Citadels keep vanilla's pointer.");
                return null;
            }
        }

        private static AccessTools.FieldRef<AmbienceAudio, GameObject> VolcanoField()
        {
            try
            {
                return AccessTools.FieldRefAccess<AmbienceAudio, GameObject>("_volcanoObj");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[FinalAscent] AmbienceAudio._volcanoObj not found ({e.Message}) - single blocks keep vanilla's cone pointer.");
                return null;
            }
        }

        /// <summary>The visible cone of a stage - its own, or the one of the biome its campfire sits in.</summary>
        private static GameObject ConeOf(FinalAscentStage stage)
        {
            // Transform.Find looks only for a direct child named VolcanoModel of the stage root.
            Transform cone = stage != null && stage.Root != null ? stage.Root.transform.Find("VolcanoModel") : null;
            // The campfire's biome is consulted only for stages flagged NextOwnCamp.
            if (cone == null && stage != null && stage.NextOwnCamp && stage.Campfire != null)
            {
                Biome biome = stage.Campfire.GetComponentInParent<Biome>(true);
                cone = biome != null ? biome.transform.Find("VolcanoModel") : null;
            }

            // A hidden cone counts as no cone, so Repoint then only clears stale pointers.
            if (cone == null || FinalAscentSolo.UnderHidden(cone))
            {
                return null;
            }

            return FinalAscentGrow.VolcanoReach(cone.gameObject);
        }

        /// <summary>Points one ambience at the given cone, or clears a pointer to a hidden one.</summary>
        private static bool Repoint(AmbienceAudio audio, GameObject own)
        {
            // With a cone given, that cone is the target; without one, the current pointer stays
            // unless it sits under a hidden object, in which case it becomes null. For example,
            // own null with current hidden gives wanted null, which differs, so the pointer is
            // cleared and true is returned.
            GameObject current = VolcanoOf(audio);
            GameObject wanted = own != null
                ? own
                : current != null && FinalAscentSolo.UnderHidden(current.transform) ? null : current;
            if (wanted == current)
            {
                return false;
            }

            VolcanoOf(audio) = wanted;
            return true;
        }

        internal static void PointVolcano(FinalAscentStage stage)
        {
            // Acts only in a solo chain or when a kiln has grown, and only once the private field
            // was found.
            if ((!SoloChain && !FinalAscentGrow.AnyGrownKiln) || VolcanoOf == null || stage == null)
            {
                return;
            }

            // The cone is resolved once and applied to every shelved ambience; the log appears
            // only when at least one pointer changed.
            GameObject cone = ConeOf(stage);
            int changed = 0;
            foreach (AmbienceAudio audio in FinalAscentAmbienceShelf.All())
            {
                if (Repoint(audio, cone))
                {
                    changed++;
                }
            }

            if (changed > 0)
            {
                Plugin.Detail($"[FinalAscent]   Volcano ambience: {changed} pointer(s) " +
                    (cone != null ? "now to the cone of '" + stage.Root.name + "'." : "to a hidden cone cleared."));
            }
        }

        private static CitadelAmbience MarkerOf(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            // Returns the first marker, inactive ones included, that is not under a hidden object.
            foreach (CitadelAmbience marker in root.GetComponentsInChildren<CitadelAmbience>(true))
            {
                if (!FinalAscentSolo.UnderHidden(marker.transform))
                {
                    return marker;
                }
            }

            return null;
        }

        private static bool Hidden(CitadelAmbience marker) =>
            marker != null && FinalAscentSolo.UnderHidden(marker.transform);

        private static void PointCitadel(FinalAscentStage stage)
        {
            bool soloChain = SoloChain;
            // Runs in a solo chain, or when the chain has copies and gloom repeats.
            if ((!soloChain && (!On || !FinalAscentChain.RepeatingGloom))
                || CitadelOf == null || stage == null || stage.Root == null)
            {
                return;
            }

            CitadelAmbience mine = MarkerOf(stage.Root);
            // A stage without its own marker leaves the pointers alone, except that a solo chain
            // still clears any that point at a hidden marker.
            if (mine == null)
            {
                if (soloChain)
                {
                    DropHiddenMarker();
                }
                return;
            }

            // The static instance and every shelved ambience are set to the same marker; changed
            // records whether either moved.
            bool changed = CitadelAmbience.instance != mine;
            CitadelAmbience.instance = mine;
            foreach (AmbienceAudio audio in FinalAscentAmbienceShelf.All())
            {
                if (CitadelOf(audio) != mine)
                {
                    CitadelOf(audio) = mine;
                    changed = true;
                }
            }

            if (changed)
            {
                Plugin.Detail("[FinalAscent]   Citadel ambience now points to '" + stage.Root.name + "'.");
            }
        }

        private static void DropHiddenMarker()
        {
            int cleared = 0;
            if (Hidden(CitadelAmbience.instance))
            {
                CitadelAmbience.instance = null;
                cleared++;
            }

            foreach (AmbienceAudio audio in FinalAscentAmbienceShelf.All())
            {
                if (Hidden(CitadelOf(audio)))
                {
                    CitadelOf(audio) = null;
                    cleared++;
                }
            }

            if (cleared > 0)
            {
                Plugin.Detail($"[FinalAscent]   Citadel ambience: {cleared} pointer(s) to a hidden marker cleared.");
            }
        }

        /// <summary>
        /// The segment and solo hooks run before the ambience is repointed; the Roots wind is
        /// handled only when copies exist and the stage is a Roots stage with a root.
        /// </summary>
        internal static void EnterStage(FinalAscentStage stage)
        {
            FinalAscentSegments.ShowDressing(stage);
            FinalAscentSegments.WatchExit(stage);
            FinalAscentSolo.OnEnterStage(stage);
            PointCitadel(stage);
            PointVolcano(stage);

            if (!On || stage == null || stage.Kind != ChainKind.Roots || stage.Root == null)
            {
                return;
            }

            RootsWind wind = stage.Root.GetComponentInChildren<RootsWind>(true);
            if (wind != null && RootsWind.instance != wind)
            {
                RootsWind.instance = wind;
                Plugin.Detail("[FinalAscent]   Roots windstorm now points to '" + stage.Root.name + "'.");
            }
        }

        /// <summary>The spider manager of the biome copy the spider lives in.</summary>
        internal static SpiderManager ManagerOf(Component spider)
        {
            // Inactive parents count, so a spider in a disabled copy still finds its biome; with
            // no Biome above it, there is no manager.
            Biome biome = spider != null ? spider.GetComponentInParent<Biome>(true) : null;
            if (biome == null)
            {
                return null;
            }

            return biome.GetComponentInChildren<SpiderManager>(true);
        }

        /// <summary>
        /// Resolved once in the static initializer; a null here keeps vanilla's pointer for that
        /// ambience for the rest of the session.
        /// </summary>
        private static readonly AccessTools.FieldRef<AmbienceAudio, CitadelAmbience> CitadelOf = CitadelField();
        private static readonly AccessTools.FieldRef<AmbienceAudio, GameObject> VolcanoOf = VolcanoField();

        /// <summary>
        /// <see cref="AmbienceAudio"/> takes its pointers in Start(); every one that starts goes
        /// onto <see cref="FinalAscentAmbienceShelf"/> and is pointed at the current stage.
        /// </summary>
        [HarmonyPatch(typeof(AmbienceAudio), "Start")]
        internal static class CitadelHome
        {
            /// <summary>
            /// Every ambience goes onto the shelf, even outside a run, so that later stage changes
            /// can reach it.
            /// </summary>
            private static void Postfix(AmbienceAudio __instance)
            {
                FinalAscentAmbienceShelf.Add(__instance);
                bool soloChain = FinalAscentCopies.SoloChain;
                // The Volcano pointer is set before the Citadel check because the early return
                // below would skip it.
                if ((soloChain || FinalAscentGrow.AnyGrownKiln)
                    && FinalAscentCopies.VolcanoOf != null && FinalAscentPlace.InRun())
                {
                    FinalAscentCopies.Repoint(__instance, FinalAscentCopies.ConeOf(
                        FinalAscentSegments.CurrentStage));
                }

                if ((!soloChain && (!FinalAscentCopies.On || !FinalAscentChain.RepeatingGloom))
                    || FinalAscentCopies.CitadelOf == null || !FinalAscentPlace.InRun())
                {
                    return;
                }

                var stage = FinalAscentSegments.CurrentStage;
                // MarkerOf accepts a null root, so a stage without a root simply yields no marker.
                var mine = stage != null ? FinalAscentCopies.MarkerOf(stage.Root) : null;
                if (mine != null)
                {
                    FinalAscentCopies.CitadelOf(__instance) = mine;
                }
                else if (soloChain && FinalAscentCopies.Hidden(FinalAscentCopies.CitadelOf(__instance)))
                {
                    // A soloed run hides the original marker; the pointer to it is dropped.
                    FinalAscentCopies.CitadelOf(__instance) = null;
                }
            }
        }

        /// <summary>A spider registers with the manager of its own biome copy.</summary>
        [HarmonyPatch(typeof(Spider), "Start")]
        internal static class SpiderHome
        {
            private static void Postfix(Spider __instance)
            {
                if (!FinalAscentCopies.On)
                {
                    return;
                }

                SpiderManager manager = FinalAscentCopies.ManagerOf(__instance);
                // A spider whose biome has no manager, or whose manager is already the global one,
                // keeps its registration.
                if (manager == null || manager == SpiderManager.instance)
                {
                    return;
                }

                if (SpiderManager.instance != null)
                {
                    // The spider leaves the global manager first, so that it is registered with
                    // only one manager.
                    SpiderManager.instance.Unregister(__instance);
                }

                manager.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(Spider), "OnDestroy")]
        internal static class SpiderGone
        {
            /// <summary>
            /// Unregisters from the manager of the spider's own biome copy, found the same way as
            /// at Start.
            /// </summary>
            private static void Postfix(Spider __instance)
            {
                if (FinalAscentCopies.On)
                {
                    FinalAscentCopies.ManagerOf(__instance)?.Unregister(__instance);
                }
            }
        }

        /// <summary>
        /// A progress point counts as reached only once the climber is at the stage that holds it;
        /// title gates are reached by passing their depth.
        /// </summary>
        [HarmonyPatch(typeof(MountainProgressHandler), "CheckReached")]
        internal static class StagePointGate
        {
            /// <summary>
            /// Low priority lets other prefixes run first. Title gates skip vanilla and count as
            /// reached while the living local climber's centre is past their z depth. For other
            /// points, a chain stage that holds the point delays it: with holder ordinal 4 and
            /// current ordinal 2 the result is false. A point with no holder, or one at or behind
            /// the current stage, goes on to vanilla's check.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static bool Prefix(MountainProgressHandler.ProgressPoint point, ref bool __result)
            {
                if (FinalAscentBuilder.ChainBuild && point != null && FinalAscentSolo.TitleGate(point, out float depth))
                {
                    Character local = Character.localCharacter;
                    __result = local != null && local.data != null && !local.data.dead && local.Center.z > depth;
                    return false;
                }

                FinalAscentStage holder = FinalAscentBuilder.ChainBuild && point != null
                    ? FinalAscentProgress.HeldBy(point)
                    : null;
                if (holder == null)
                {
                    return true;
                }

                FinalAscentStage current = FinalAscentSegments.CurrentStage;
                if (current == null || holder.Ordinal > current.Ordinal)
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }
    }

    /// <summary>The final sequence needs the summit: its inactive parents are switched on.</summary>
    [HarmonyPatch(typeof(MapHandler), "ForceEnablePeak")]
    internal static class FinalAscentPeakWake
    {
        /// <summary>
        /// Walks from the summit up to the scene root and switches on each inactive level, so the
        /// summit becomes active in the hierarchy.
        /// </summary>
        private static void Postfix()
        {
            if (!FinalAscent.Active)
            {
                return;
            }

            PeakHandler peak = Zorro.Core.Singleton<PeakHandler>.Instance;
            if (peak == null)
            {
                Plugin.Log.LogError("[FinalAscent] Final sequence without summit - no PeakHandler registered.");
                return;
            }

            // A summit already active in the hierarchy needs nothing; levels that are already
            // active on their own are left untouched.
            if (peak.gameObject.activeInHierarchy)
            {
                return;
            }

            for (Transform level = peak.transform; level != null; level = level.parent)
            {
                if (!level.gameObject.activeSelf)
                {
                    level.gameObject.SetActive(true);
                }
            }
        }
    }
}
