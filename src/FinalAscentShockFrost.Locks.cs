/*
 * Harmony patches that suspend hazards while FinalAscentShockFrost holds. The position-based
 * prefixes test HoldsAt with the component's transform position. When the zone holds there, they
 * call FinalAscentShockFrostTraps.Locked and return false so the game method is skipped; otherwise
 * they return true and the game runs unchanged. The FixedUpdate prefixes for tumbleweeds, rocks
 * and icicles instead test the zone-wide Holds flag plus a per-object free check. A postfix on
 * Spawner.SpawnItems passes spawned views to FinalAscentShockFrostItems while On is set.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
// A triggered shroom or geyser goes through TriggerEntered, and a status trap
// goes through StatusTrigger. Each lock checks the position of the trigger's
// transform.
[HarmonyPatch(typeof(TriggerEvent), "TriggerEntered")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostShroomLock
{
    /// <summary>
    /// Shrooms are blocked outright; any other trigger is blocked only when IsGeyser recognizes it,
    /// so unrelated trigger events keep working inside the zone.
    /// </summary>
    private static bool Prefix(TriggerEvent __instance)
    {
        if (!FinalAscentShockFrost.HoldsAt(__instance.transform.position))
            return true;
        bool geyser = false;
        if (!FinalAscentShroomBombs.IsShroom(__instance.gameObject))
        {
            // geyser is computed only for non-shrooms, so a held shroom leaves it false and
            // GeyserHeld is not called for it.
            geyser = FinalAscentShockFrostHazards.IsGeyser(__instance);
            if (!geyser)
                return true;
        }
        FinalAscentShockFrostTraps.Locked();
        if (geyser)
            FinalAscentShockFrostHazards.GeyserHeld();
        return false;
    }
}

[HarmonyPatch(typeof(StatusTrigger), "OnTriggerEnter")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostStatusLock
{
    /// <summary>
    /// Only poison effects are locked: a trigger with poisonOverTime, or one adding Poison or
    /// Spores status. Any other status trigger runs normally even inside the zone.
    /// </summary>
    private static bool Prefix(StatusTrigger __instance)
    {
        if (!FinalAscentShockFrost.HoldsAt(__instance.transform.position))
            return true;
        if (!(__instance.poisonOverTime || (__instance.addStatus && (__instance.statusType == CharacterAfflictions.STATUSTYPE.Poison
                || __instance.statusType == CharacterAfflictions.STATUSTYPE.Spores))))
            return true;
        FinalAscentShockFrostTraps.Locked();
        return false;
    }
}

// The jellyfish, swinging axes, saw blades, spike rollers, spike traps, arrow
// shooters, tumbleweeds, shaking rocks and icicles are blocked where the zone
// holds.
[HarmonyPatch]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostTrapLock
{
    /// <summary>
    /// Each method yielded here gets the one Prefix below. AccessTools.Method returns null when a
    /// method is not found, and the null check drops those entries rather than handing Harmony a
    /// null target.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(SlipperyJellyfish), "OnTriggerEnter"),
            AccessTools.Method(typeof(SwingingAxe), "OnCollisionEnter"),
            AccessTools.Method(typeof(Peak.MovingSawBlade), "Update"),
            AccessTools.Method(typeof(Peak.MovingSawBlade), "OnTriggerStay"),
            AccessTools.Method(typeof(Peak.SpikeRoller), "Update"),
            AccessTools.Method(typeof(Peak.SpikeRoller), "OnCollisionEnter"),
            AccessTools.Method(typeof(Peak.SpikeTrap), "OnTriggerEnter"),
            AccessTools.Method(typeof(ArrowShooter), "FixedUpdate"),
            AccessTools.Method(typeof(TumbleWeed), "OnCollisionEnter"),
            AccessTools.Method(typeof(ShakyRock), "OnCollisionEnter"),
            AccessTools.Method(typeof(ShakyRock), "OnCollisionStay"),
            AccessTools.Method(typeof(ShakyIcicleIce), "OnCollisionEnter"),
            AccessTools.Method(typeof(ShakyIcicleIce), "OnCollisionStay"),
        };
        foreach (MethodBase target in targets)
        {
            if (target != null)
                yield return target;
        }
    }

    /// <summary>
    /// Taking MonoBehaviour lets a single prefix serve every patched type, since all are
    /// components. The test uses each hazard's own position, so one outside the zone behaves as
    /// usual.
    /// </summary>
    private static bool Prefix(MonoBehaviour __instance)
    {
        if (!FinalAscentShockFrost.HoldsAt(__instance.transform.position))
            return true;
        FinalAscentShockFrostTraps.Locked();
        return false;
    }
}

// Held, the axe stops swinging and its body turns kinematic.
[HarmonyPatch(typeof(SwingingAxe), "Update")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostAxe
{
    /// <summary>
    /// Skipping Update stops the swing while held. Harmony still runs the postfix after a skipped
    /// original, which makes the body kinematic so physics does not move it either.
    /// </summary>
    private static bool Prefix(SwingingAxe __instance) =>
        !FinalAscentShockFrost.HoldsAt(__instance.transform.position);

    private static void Postfix(SwingingAxe __instance)
    {
        // An axe without a rigidbody is left alone here; its Update is still skipped.
        if (FinalAscentShockFrost.HoldsAt(__instance.transform.position) && __instance.rb != null)
            __instance.rb.isKinematic = true;
    }
}

// Tumbleweeds that are not free are held and shattered while the zone holds.
[HarmonyPatch(typeof(TumbleWeed), "FixedUpdate")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostWeed
{
    private static bool Prefix(TumbleWeed __instance)
    {
        // Holds is zone-wide, not a position test, so any tumbleweed WeedFree rejects is held and
        // shattered wherever it is.
        if (!FinalAscentShockFrost.Holds || FinalAscentShockFrostTraps.WeedFree(__instance))
            return true;
        FinalAscentShockFrostTraps.HoldWeed(__instance);
        FinalAscentShockFrostHazards.ShatterWeed(__instance);
        return false;
    }
}

// Shaking rocks and icicles that are not free are held while the zone holds.
[HarmonyPatch(typeof(ShakyRock), "FixedUpdate")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostRock
{
    private static bool Prefix(ShakyRock __instance)
    {
        if (!FinalAscentShockFrost.Holds || FinalAscentShockFrostTraps.RockFree(__instance))
            return true;
        FinalAscentShockFrostTraps.HoldRock(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(ShakyIcicleIce), "FixedUpdate")]
[HarmonyPriority(800)]
internal static class FinalAscentShockFrostIcicle
{
    private static bool Prefix(ShakyIcicleIce __instance)
    {
        // Icicles share the RockFree test with rocks but are held through HoldIce.
        if (!FinalAscentShockFrost.Holds || FinalAscentShockFrostTraps.RockFree(__instance))
            return true;
        FinalAscentShockFrostTraps.HoldIce(__instance);
        return false;
    }
}

// Room items the world spawns while a round is on join the frozen base stock.
[HarmonyPatch(typeof(Spawner), "SpawnItems")]
internal static class FinalAscentShockFrostSpawns
{
    private static void Postfix(List<Photon.Pun.PhotonView> __result)
    {
        // A null result is skipped, and spawns outside a round are not recorded.
        if (FinalAscentShockFrost.On && __result != null)
            FinalAscentShockFrostItems.WorldSpawned(__result);
    }
}
}
