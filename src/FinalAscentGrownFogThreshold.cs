using BepInEx;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace TrueFinalAscent;

/// <summary>
/// When a fog sphere of a grown stage starts, the fog's start height and forward
/// coordinate are set 18% of the way from the lowest living character to the origin's
/// position minus the growth offset.
/// </summary>
[HarmonyPatch(typeof(OrbFogHandler), "InitNewSphere")]
[HarmonyPriority(Priority.Low)]
internal static class FinalAscentGrownFogThreshold
{
    private const float Share = 0.18f;

    private static void Postfix(OrbFogHandler __instance, FogSphereOrigin newOrigin)
    {
        // Applies only to origins of grown stages; block is the growth offset removed from the
        // origin.
        if (!FinalAscentSegments.GrownFogOf(newOrigin, out Vector3 block) || !FinalAscent.Active)
        {
            return;
        }

        // Skipped without a local character, or when the origin's height is flagged to be left
        // alone.
        if (Character.localCharacter == null || FinalAscentNever.Fog(newOrigin.moveOnHeight))
        {
            return;
        }

        float minY = float.MaxValue;
        float minZ = float.MaxValue;
        foreach (Character dude in Character.AllCharacters)
        {
            // Only living players count; bots, zombies and the scoutmaster would drag the minimum.
            if (dude == null || dude.data.dead || dude.isBot || dude.isZombie || dude.isScoutmaster)
            {
                continue;
            }

            minY = Mathf.Min(minY, dude.Center.y);
            minZ = Mathf.Min(minZ, dude.Center.z);
        }

        // With no living player, the stock threshold stays.
        if (minY == float.MaxValue)
        {
            return;
        }

        Vector3 grown = newOrigin.transform.position - block;
        float heightWas = __instance.currentStartHeight;
        float forwardWas = __instance.currentStartForward;
        // Example: lowest player at y=100, grown origin at y=600: 100+0.18*500=190. The Max keeps
        // the start from dropping below the lowest player when the origin is beneath it.
        // Past the descent the fog never reaches the climbing party.
        __instance.currentStartHeight = FinalAscentDescent.Passed(newOrigin.moveOnHeight)
            ? float.NegativeInfinity
            : Mathf.Max(minY + Share * (grown.y - minY), minY);
        // No clamp here: an origin behind the players puts the start behind the rearmost one.
        __instance.currentStartForward = minZ + Share * (grown.z - minZ);

        Plugin.Log.LogInfo(
            $"[FinalAscent] Fog threshold '{newOrigin.name}' of a grown stage at 100 %: " +
            $"y={heightWas:F0} z={forwardWas:F0} -> " +
            $"y={__instance.currentStartHeight:F0} z={__instance.currentStartForward:F0} " +
            $"(grown {FinalAscentBuilder.Fmt(block)}).");
    }
}
