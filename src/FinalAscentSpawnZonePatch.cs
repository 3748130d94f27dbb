using HarmonyLib;
using Peak;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// The game's own spawn zones do not start while the final ascent is active.
/// </summary>
[HarmonyPatch(typeof(SpawnZone), "Start")]
internal static class FinalAscentSpawnZonePatch
{
    /// <summary>
    /// Returning false skips the game's Start, so no zone starts spawning during the ascent.
    /// </summary>
    private static bool Prefix() => !FinalAscent.Active;
}
