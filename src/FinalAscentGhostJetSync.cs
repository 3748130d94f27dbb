/*
 * Harmony patches that use FinalAscentGhostVote state to cut the local player's stamina cost and
 * reverse their movement, and give each networked character one FinalAscentGhostJetSync component.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(Character), "UseStamina")]
    internal static class FinalAscentGhostTailwind
    {
        private static void Prefix(Character __instance, ref float usage)
        {
            if (__instance == null || !__instance.IsLocal) return;
            float a = FinalAscentGhostVote.StaminaShare;
            // A share of 0.5 halves a cost of 10 to 5; a share of 1 or more leaves it unchanged.
            if (a < 1f) usage *= a;
        }
    }

    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class FinalAscentGhostDrunk
    {
        private static void Postfix(CharacterInput __instance)
        {
            Character local = Character.localCharacter;
            // Runs after Sample fills movementInput, so it inverts that input only for the local,
            // living character.
            if (FinalAscentGhostVote.Drunk && local != null && local.input == __instance
                && local.data != null && !local.data.dead)
                __instance.movementInput = -__instance.movementInput;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentGhostJetAttach
    {
        private static void Postfix(Character __instance)
        {
            PhotonView photonView = __instance.GetComponentInParent<PhotonView>();
            if (photonView == null) return;
            // Keeps one component per view.
            if (photonView.GetComponent<FinalAscentGhostJetSync>() != null) return;
            photonView.gameObject.AddComponent<FinalAscentGhostJetSync>();
            // Lets Photon's RPC lookup see the newly added component.
            photonView.RefreshRpcMonoBehaviourCache();
        }
    }
}
