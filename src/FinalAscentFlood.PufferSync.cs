/*
 * Carries pufferfish wave messages between clients. A Character Awake postfix adds the receiver to
 * the character's PhotonView once, and the RPC accepts a message only from that view's owner
 * before handing it to FinalAscentFlood.HearPuff.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    public class FinalAscentPufferSync : MonoBehaviour
    {
        [PunRPC]
        public void RPC_FinalAscentPuffWaves(int place, int slot, Vector3 at, Vector3 away, byte total, PhotonMessageInfo info)
        {
            var pv = GetComponent<PhotonView>();
            if (pv == null || info.Sender == null || info.Sender != pv.Owner) { return; }
            FinalAscentFlood.HearPuff(place, slot, at, away, total);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentPufferAttach
    {
        private static void Postfix(Character __instance)
        {
            var pv = __instance.GetComponentInParent<PhotonView>();
            if (pv == null || pv.GetComponent<FinalAscentPufferSync>() != null) { return; }
            pv.gameObject.AddComponent<FinalAscentPufferSync>();
            // Rebuilds Photon's RPC method cache so the component added at runtime can receive
            // calls.
            pv.RefreshRpcMonoBehaviourCache();
        }
    }
}
