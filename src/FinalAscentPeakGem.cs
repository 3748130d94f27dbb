using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent
{
    /// Keeps scout statues from spawning their gem outside the mod's summit.
    [HarmonyPatch(typeof(ScoutStatue), "SpawnGem_Master")]
    internal static class FinalAscentPeakGem
    {
        static bool Prefix(ScoutStatue __instance)
        {
            // Outside the mod, or without an instance, the game's own spawning runs.
            if (!FinalAscent.Active || __instance == null) return true;

            // In a chain build only the summit keeper's statues may spawn a gem.
            if (FinalAscentBuilder.ChainBuild &&
                (FinalAscentChain.Last != ChainKind.Citadel ||
                 FinalAscentChain.SummitOnCopy(FinalAscentChain.Run)))
            {
                var k = FinalAscentBuilder.SummitKeeper;
                // Until the builder is ready no statue may spawn, even under the keeper.
                return FinalAscentBuilder.Ready && k != null
                    && __instance.transform.IsChildOf(k.transform);
            }

            var summit = FinalAscentBuilder.FindBiomeRoot(
                Object.FindFirstObjectByType<LevelGeneration>(),
                (Biome.BiomeType)3);
            // Statues anywhere but under the game's summit root keep spawning; with no root found
            // none are blocked.
            return summit == null || !__instance.transform.IsChildOf(summit.transform);
        }

        /// Clears the spawned-gem latch on the summit keeper's statues, so they
        /// spawn their gem again.
        internal static void Rearm()
        {
            var keeper = FinalAscentBuilder.SummitKeeper;
            if (!FinalAscentBuilder.ChainBuild ||
                (FinalAscentChain.Last == ChainKind.Citadel
                    && !FinalAscentChain.SummitOnCopy(FinalAscentChain.Run)) ||
                keeper == null) return;
            var latch = AccessTools.Field(typeof(ScoutStatue), "spawnedInitialGem");
            foreach (var statue in keeper.GetComponentsInChildren<ScoutStatue>(true))
                latch?.SetValue(statue, false);
        }
    }
}
