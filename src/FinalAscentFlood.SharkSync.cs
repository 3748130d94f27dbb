/*
 * Relays shark state and shark eye events from the master client. A Character Awake postfix adds
 * the receiver to each character's PhotonView once and refreshes Photon's RPC cache. Both RPCs
 * drop any message that does not come from the master client before forwarding it to
 * FinalAscentFlood.
 */
using Photon.Pun;
using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent
{
    public class FinalAscentSharkSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentShark(int place, Vector3 at, Vector3 move, int mode, int bite, PhotonMessageInfo info)
        {
            if (info.Sender == null || !info.Sender.IsMasterClient) { return; }
            FinalAscentFlood.HearShark(place, at, move, mode, bite);
        }

        [PunRPC]
        public void RPC_FinalAscentSharkEye(PhotonMessageInfo info)
        {
            if (info.Sender == null || !info.Sender.IsMasterClient) { return; }
            FinalAscentFlood.HearSharkEye();
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentSharkAttach
    {
        private static void Postfix(Character __instance)
        {
            var pv = __instance.GetComponentInParent<PhotonView>();
            if (pv == null || pv.GetComponent<FinalAscentSharkSync>() != null) { return; }
            pv.gameObject.AddComponent<FinalAscentSharkSync>();
            pv.RefreshRpcMonoBehaviourCache();
        }
    }
}
