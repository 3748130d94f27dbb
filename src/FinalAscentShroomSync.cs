/*
 * Adds an RPC receiver to each character's PhotonView that forwards mushroom plant and uproot
 * messages to FinalAscentBounceShrooms. A second Harmony postfix reports local mushroom bounces to
 * the harm and badge logic.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    public class FinalAscentShroomSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentShroom(float x, float y, float z, byte kind, float yaw, float size, int id, int stage)
        {
            FinalAscentBounceShrooms.Plant(new Vector3(x, y, z), kind, yaw, size, id, stage);
        }

        [PunRPC]
        public void RPC_FinalAscentShroomsGone(int[] ids)
        {
            FinalAscentBounceShrooms.Uproot(ids);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentShroomAttach
    {
        private static void Postfix(Character __instance)
        {
            // Skips views that already carry the receiver, so repeated Awake calls never add it
            // twice.
            PhotonView pv = __instance.GetComponentInParent<PhotonView>();
            if (pv == null || pv.GetComponent<FinalAscentShroomSync>() != null)
            {
                return;
            }
            pv.gameObject.AddComponent<FinalAscentShroomSync>();
            // PUN caches the RPC components on each view, so the new component would not receive
            // RPCs until this refresh.
            pv.RefreshRpcMonoBehaviourCache();
        }
    }

    [HarmonyPatch(typeof(MushroomBounceBadgeTracker), "OnBouncedCharacter")]
    internal static class FinalAscentBounceWatch
    {
        private static void Postfix(Character character)
        {
            // Only the local player's bounces are reported, so each client handles just its own.
            if (character != null && character.IsLocal)
            {
                FinalAscentWeatherHarm.Bounced(character.Center.y);
                FinalAscentBadgeMoves.Bounced(character);
            }
        }
    }
}
