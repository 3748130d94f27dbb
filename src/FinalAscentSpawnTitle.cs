/*
 * While FinalAscent is active, redirects the segment title shown after spawning to the progress
 * point that matches the current stage. Returning false skips the original method when there is no
 * handler, no titled stage or no matching slot.
 */
using HarmonyLib;

namespace TrueFinalAscent
{
    // Shows the title of the current stage when the player spawns.
    [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.DisplaySegmentTitleAfterDelay))]
    internal static class FinalAscentSpawnTitle
    {
        private static bool Prefix(ref int segment)
        {
            if (!FinalAscent.Active)
                return true;

            var handler = Zorro.Core.Singleton<MountainProgressHandler>.Instance;
            FinalAscentStage stage = FinalAscentSegments.CurrentStage;
            if (handler == null || handler.progressPoints == null || stage == null
                || string.IsNullOrEmpty(stage.Title))
                return false;

            int slot = FinalAscentProgress.IndexOfStage(handler, stage);
            if (slot < 0)
                return false;

            segment = slot;
            return true;
        }
    }
}
