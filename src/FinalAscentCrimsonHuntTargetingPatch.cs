/*
 * Harmony prefixes that skip the game's own targeting for mobs and mushroom zombies that
 * FinalAscentCrimsonHunt.Controls accepts, and skip Scoutmaster's VerifyTarget while Forcing is
 * set.
 */
using HarmonyLib;
using Photon.Pun;

namespace TrueFinalAscent;

[HarmonyPatch(typeof(Mob), "Targeting")]
internal static class FinalAscentCrimsonHuntMobs
{
    private static bool Prefix(Mob __instance)
    {
        // Returning false makes Harmony skip the original Targeting for this mob.
        return !FinalAscentCrimsonHunt.Controls(__instance.photonView);
    }
}

[HarmonyPatch(typeof(MushroomZombie), "TryLookForTarget")]
internal static class FinalAscentCrimsonHuntZombies
{
    private static bool Prefix(MushroomZombie __instance)
    {
        return !FinalAscentCrimsonHunt.Controls(__instance.photonView);
    }
}

[HarmonyPatch(typeof(Scoutmaster), "VerifyTarget")]
internal static class FinalAscentCrimsonHuntScout
{
    private static bool Prefix()
    {
        // One static flag covers every Scoutmaster, regardless of instance.
        return !FinalAscentCrimsonHunt.Forcing;
    }
}
