using HarmonyLib;
using Photon.Pun;

namespace TrueFinalAscent;

/// <summary>Frozen dynamite cannot have its wick lit while the freeze holds.</summary>
[HarmonyPatch(typeof(Dynamite), "TestLightWick")]
internal static class FinalAscentShockFrostDynamite {
    private static bool Prefix(Dynamite __instance) {
        // False skips the stock wick test. Dynamite without a photonView is never blocked.
        return !FinalAscentShockFrost.Holds || __instance.photonView == null
            || !FinalAscentShockFrost.IsFrozen(__instance.photonView.ViewID);
    }
}
