/*
 * Two Harmony postfixes on MapHandler keep the map in step with the room's stage. After
 * SetSegmentOnSpawn, the segment patch restores the mountain to FinalAscentRoom.Stage, unless a
 * build is running or the stage, segment and revival match the last successful restore. After
 * InitializeMap, the host publishes the current stage without a daily split.
 */
using HarmonyLib;
using Photon.Pun;
using Zorro.Core;

namespace TrueFinalAscent;

/// Entering a segment restores the mountain to the stage the room holds
[HarmonyPatch(typeof(MapHandler), "SetSegmentOnSpawn")]
#nullable enable
internal static class FinalAscentSpawnSegmentPatch
{
    /// <summary>
    /// Holds "stage/segment/revived" from the last successful restore, for example "3/X/1".
    /// </summary>
    private static string? _done;
    /// <summary>
    /// Counts unchanged repeats so that only the first one is logged.
    /// </summary>
    private static int _repeats;

    private static void Postfix(Segment segment, int lastRevivedSegment)
    {
        if (!FinalAscent.Active) return;
        if (FinalAscentBuilder.Building)
        {
            Plugin.Log.LogInfo("[FinalAscent] Entry sync arrives mid-build - it is skipped, the build restores the state itself at the end.");
            return;
        }
        var key = FinalAscentRoom.Stage;
        var sig = key + "/" + segment + "/" + lastRevivedSegment;
        if (sig == _done)
        {
            // Same stage, segment and revival - the mountain already stands like this
            if (++_repeats == 1)
                Plugin.Detail("[FinalAscent] Entry repeats unchanged - the mountain already stands like this. Further repeats stay silent.");
            return;
        }
        Plugin.Log.LogInfo("[FinalAscent] Entering segment " + segment + " (last revival "
            + lastRevivedSegment + "); room has stage " + key + ".");
        // The signature is stored only when the restore succeeds, so a failed restore is retried
        // on the next entry.
        if (FinalAscentSegments.RestoreToStage(key))
        {
            _done = sig;
            _repeats = 0;
        }
    }

    /// <summary>
    /// Clears the signature so that the next entry restores even if nothing changed.
    /// </summary>
    internal static void Forget()
    {
        _done = null;
        _repeats = 0;
    }
}

/// Host: the stage the freshly initialised map stands on
/// goes into the room
[HarmonyPatch(typeof(MapHandler), "InitializeMap")]
#nullable enable
internal static class FinalAscentPublishStartStagePatch
{
    private static void Postfix()
    {
        if (!FinalAscent.Active || !PhotonNetwork.IsMasterClient) return;
        if (FinalAscentInitializeMapPatch.Suppressed) return;
        if (Singleton<MapHandler>.Instance == null) return;
        // The start stage is not a daily split, and PublishStage still refuses it unless it is
        // above the stage the room holds.
        FinalAscentRoom.PublishStage(FinalAscentSegments.KeyOf(FinalAscentSegments.CurrentStage), false);
    }
}
