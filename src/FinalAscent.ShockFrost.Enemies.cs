using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// While the frost holds, a held mob's Update, FixedUpdate and LateUpdate
/// stand down, as do the frog tongue's ticks and its collision.
[HarmonyPatch]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostMobs
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase[] candidates =
        {
            AccessTools.Method(typeof(Mob), "Update"),
            AccessTools.Method(typeof(Mob), "FixedUpdate"),
            AccessTools.Method(typeof(Mob), "LateUpdate"),
            AccessTools.Method(typeof(FrogTongue), "FixedUpdate"),
            AccessTools.Method(typeof(FrogTongue), "LateUpdate"),
            AccessTools.Method(typeof(FrogTongue), "OnCollisionEnter")
        };
        // AccessTools.Method yields null for a method the type lacks; such an entry is left out so
        // the remaining ones still get patched.
        foreach (MethodBase method in candidates)
        {
            if (method != null)
            {
                yield return method;
            }
        }
    }

    private static bool Prefix(Mob __instance)
    {
        // Holds is tested first, so the per-mob lookup runs only while the frost is active.
        // Returning false skips the original method.
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.MobHeld(__instance);
    }
}

/// A held spider's GetHit is skipped and returns an empty hit.
[HarmonyPatch(typeof(Spider), "GetHit")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostSpiderScan
{
    private static bool Prefix(Spider __instance, ref RaycastHit __result)
    {
        // Returning true lets the original scan run whenever the frost is off or this spider is
        // not held.
        if (!FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.SpiderHeld(__instance))
        {
            return true;
        }
        // A default RaycastHit carries no collider, so callers get a hit that touched nothing.
        __result = default(RaycastHit);
        return false;
    }
}

/// A spider does not grab a character where the frost holds.
[HarmonyPatch(typeof(Spider), "GrabCharacter")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostSpiderGrab
{
    private static bool Prefix(Spider __instance)
    {
        // Only the spider's own position is tested, not the position of the character it would
        // grab.
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrost.HoldsAt(__instance.transform.position);
    }
}

/// Under the frost, a spider that is holding someone lets go.
[HarmonyPatch(typeof(Spider), "FixedUpdate")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostSpiderHold
{
    private static void Prefix(Spider __instance)
    {
        // Only Holds is checked, not position, so every holding spider lets go while the frost is
        // active. This prefix never blocks, so FixedUpdate still runs after the release.
        if (FinalAscentShockFrost.Holds && __instance.spiderState == Spider.SpiderState.Holding)
        {
            FinalAscentShockFrostCreatures.SpiderLetGo(__instance);
        }
    }
}

/// A held zombie's Update stands down.
[HarmonyPatch(typeof(MushroomZombie), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostZombie
{
    private static bool Prefix(MushroomZombie __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.ZombieHeld(__instance);
    }
}

/// Sound 0 is not played by a zombie the frost is holding; other sounds
/// pass through.
[HarmonyPatch(typeof(MushroomZombie), "RPC_PlaySFX")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostZombieGrunt
{
    private static bool Prefix(MushroomZombie __instance, int index)
    {
        // The index test comes first, so sounds other than 0 play without any frost lookup.
        return index != 0 || !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.Holding(__instance);
    }
}

/// The bite collider stands down while its parent zombie is held.
[HarmonyPatch(typeof(MushroomZombieBiteCollider), "OnTriggerEnter")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostZombieBite
{
    private static bool Prefix(MushroomZombieBiteCollider __instance)
    {
        // The test goes through the parent zombie, so a bite collider is stilled exactly when its
        // zombie is held.
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.Holding(__instance.parentZombie);
    }
}

/// A held swarm's Update and FixedUpdate stand down.
[HarmonyPatch]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostBees
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase[] candidates =
        {
            AccessTools.Method(typeof(BeeSwarm), "Update"),
            AccessTools.Method(typeof(BeeSwarm), "FixedUpdate")
        };
        foreach (MethodBase method in candidates)
        {
            if (method != null)
            {
                yield return method;
            }
        }
    }

    private static bool Prefix(BeeSwarm __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.BeesHeld(__instance);
    }
}

/// Under the frost, status fields that count as stilled stop updating.
[HarmonyPatch(typeof(Peak.StatusFieldBase), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostBeeField
{
    private static bool Prefix(Peak.StatusFieldBase __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.Stilled(__instance);
    }
}

/// A held antlion's Update stands down.
[HarmonyPatch(typeof(Antlion), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostAntlion
{
    private static bool Prefix(Antlion __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.AntlionHeld(__instance);
    }
}

/// A held condor's FixedUpdate and trigger entry stand down.
[HarmonyPatch]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostCondor
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase[] candidates =
        {
            AccessTools.Method(typeof(Condor), "FixedUpdate"),
            AccessTools.Method(typeof(Condor), "OnTriggerEnter")
        };
        foreach (MethodBase method in candidates)
        {
            if (method != null)
            {
                yield return method;
            }
        }
    }

    private static bool Prefix(Condor __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.CondorHeld(__instance);
    }
}

/// A held raven's Update stands down.
[HarmonyPatch(typeof(Peak.Island.VoiceThief), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostRaven
{
    private static bool Prefix(Peak.Island.VoiceThief __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.RavenHeld(__instance);
    }
}

/// Under the frost, a held raven does not start stealing; stopping always
/// passes through.
[HarmonyPatch(typeof(Peak.Island.VoiceThief), "SetActivelyStealing")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostRavenVoice
{
    private static bool Prefix(Peak.Island.VoiceThief __instance, bool shouldSteal)
    {
        // A false shouldSteal always passes, so a held raven can still stop stealing.
        return !FinalAscentShockFrost.Holds || !shouldSteal || !FinalAscentShockFrostCreatures.Holding(__instance);
    }
}

/// The raven perch's Update stands down where the frost holds.
[HarmonyPatch(typeof(Peak.Island.RavenPerch), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostPerch
{
    private static bool Prefix(Peak.Island.RavenPerch __instance)
    {
        // Position is sampled on every call, so a perch outside the frost keeps updating.
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrost.HoldsAt(__instance.transform.position);
    }
}

/// Where the frost holds, the bug's counter is wound back by one frame's
/// time before its LateUpdate runs.
[HarmonyPatch(typeof(Bugfix), "LateUpdate")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostTick
{
    /// <summary>
    /// The counter field is bound by reference, so the wound-back value is what LateUpdate reads.
    /// </summary>
    private static void Prefix(Bugfix __instance, ref float ___counter)
    {
        // The original LateUpdate always runs; only the value it starts from moves.
        if (FinalAscentShockFrost.Holds && FinalAscentShockFrost.HoldsAt(__instance.transform.position))
        {
            // With a counter of 3.0 and a deltaTime of 0.02, LateUpdate starts from 2.98.
            ___counter = ___counter - Time.deltaTime;
        }
    }
}

/// The tick trigger's entry stands down where the frost holds.
[HarmonyPatch(typeof(TickTrigger), "OnTriggerEnter")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostTickLeaf
{
    private static bool Prefix(TickTrigger __instance)
    {
        // A trigger entered outside the frost still reacts, even while the frost holds elsewhere.
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrost.HoldsAt(__instance.transform.position);
    }
}

/// A held capybara's wobble Update stands down.
[HarmonyPatch(typeof(WobbleSpinBounce), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostCapybara
{
    private static bool Prefix(WobbleSpinBounce __instance)
    {
        return !FinalAscentShockFrost.Holds || !FinalAscentShockFrostCreatures.WobbleHeld(__instance);
    }
}
