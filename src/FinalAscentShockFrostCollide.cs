/*
 * Two Harmony prefixes, both placed first in order, switch contact traps off while the freeze
 * holds. The Collide prefix skips the whole effect when the traps class judges the modifier cold
 * at the contact point. The OnClimb prefix lets a status-applying surface run only its climb
 * callback and counts the lock, unless the surface is a cold source or the climber stands in a
 * thaw.
 */
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

// Every contact effect runs through here; while the freeze holds, a trap outside a thaw does nothing.
[HarmonyPatch(typeof(CollisionModifier), nameof(CollisionModifier.Collide))]
[HarmonyPriority(Priority.First)]
internal static class FinalAscentShockFrostCollide
{
    private static bool Prepare()
    {
        FinalAscentShockFrost.Wire();
        return true;
    }

    private static bool Prefix(CollisionModifier __instance, ContactPoint contactPoint)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostTraps.Cold(__instance, contactPoint.point);
    }
}

[HarmonyPatch(typeof(ClimbModifierSurface), nameof(ClimbModifierSurface.OnClimb))]
[HarmonyPriority(Priority.First)]
internal static class FinalAscentShockFrostClimbLock
{
    private static bool Prefix(ClimbModifierSurface __instance, Character character)
    {
        if (!FinalAscentShockFrost.Holds || !__instance.applyStatus ||
            FinalAscentShockFrost.ColdSources.Contains(__instance) || FinalAscentShockFrost.InThaw(character.Center))
        {
            return true;
        }

        // The climb callback still fires; returning false then skips the original OnClimb, and the
        // skip is counted for the release log.
        __instance.onClimbAction?.Invoke(character);
        FinalAscentShockFrostTraps.Locked();
        return false;
    }
}
