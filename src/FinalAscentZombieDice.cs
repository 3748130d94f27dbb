using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// <see cref="MushroomZombieSpawner"/> culls spawners flagged with
    /// <c>cullRandomly</c> by a random roll at start. While the mod is
    /// active the roll is replaced by a hash of the spawner's scene path,
    /// so the same share (<see cref="KeepShare"/>) stays in every run and
    /// on every player.
    /// </summary>
    [HarmonyPatch(typeof(MushroomZombieSpawner), "Start")]
    internal static class FinalAscentZombieDice
    {
        private const float KeepShare = 0.333f;

        private static bool Prefix(MushroomZombieSpawner __instance,
            ref bool ___cullRandomly)
        {
            if (!FinalAscent.Active || __instance == null || !___cullRandomly) return true;
            // The kept set must be a fixed property of the spawner, not
            // of the random stream.
            string path = FinalAscentDelivery.ScenePathOf(__instance.transform);
            // Cleared before the roll, so when the spawner is kept, vanilla Start does not cull it
            // a second time.
            ___cullRandomly = false;
            // FNV-1a over the path: a path-fixed threshold keeps ~1/3.
            uint h = 2166136261u;
            foreach (char c in path) h = (h ^ c) * 16777619u;
            // h % 100000 / 100000 lies in [0, 1). Values above 0.333 are destroyed, leaving about
            // a third, and returning false skips vanilla Start for them.
            if (h % 100000u / 100000f > KeepShare)
            {
                Object.Destroy(__instance.gameObject);
                return false;
            }
            return true;
        }
    }
}
