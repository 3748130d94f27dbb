using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// A character whose reconnect data failed is retried only after a short pause.
/// </summary>
[HarmonyPatch(typeof(ReconnectHandler), "UpdateReconnectData")]
internal static class FinalAscentReconnectRetry
{
    private const float Retry = 2f;
    private static readonly Dictionary<int, float> Failed = new();

    /// <summary>
    /// Returning false skips the original method; a null character or one with no recorded failure
    /// always runs.
    /// </summary>
    private static bool Prefix(Character character)
    {
        // A failure at t=10 blocks retries until t=12.
        return character == null || !Failed.TryGetValue(character.GetInstanceID(), out var failedAt) ||
            Time.unscaledTime - failedAt >= Retry;
    }

    internal static void Note(Character character, bool valid)
    {
        if (character == null)
        {
            return;
        }
        if (valid)
        {
            Failed.Remove(character.GetInstanceID());
            return;
        }
        // Clearing all entries once above 256 keeps the table bounded at the cost of forgetting
        // recent failures.
        if (Failed.Count > 256)
        {
            Failed.Clear();
        }
        Failed[character.GetInstanceID()] = Time.unscaledTime;
    }
}

/// <summary>
/// No broadcast of missing player data while there is no local character yet.
/// </summary>
[HarmonyPatch(typeof(ReconnectHandler), "BroadcastMissingPlayerDataIfHost")]
internal static class FinalAscentReconnectNoHost
{
    private static bool Prefix()
    {
        // Skips the original while no local character exists.
        return Character.localCharacter != null;
    }
}
