/*
 * Adds the crate's RPC receiver to each character's photon view, once, after the character wakes.
 * The receiver turns the sent floats back into a position and rotation, then passes them to the
 * supply drop's notice and landing handlers.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;

namespace TrueFinalAscent
{
    // Every character's photon view gets the crate's RPC receiver.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentSupplyAttach
    {
        private static void Postfix(Character __instance)
        {
            var view = __instance.GetComponentInParent<PhotonView>();
            // A view that already has the receiver is skipped, so it never gets a second copy.
            if (view == null || view.GetComponent<FinalAscentSupplySync>() != null) return;
            view.gameObject.AddComponent<FinalAscentSupplySync>();
            // PUN caches a view's RPC targets, so the new component's methods are unreachable
            // until this refresh.
            view.RefreshRpcMonoBehaviourCache();
        }
    }

    // The RPC receiver lives on the character's photon view, not on the luggage.
    public class FinalAscentSupplySync : MonoBehaviour
    {
        [PunRPC] public void RPC_FinalAscentCrateSoon(float x, float y, float z) =>
            FinalAscentSupplyDrop.Soon(new Vector3(x, y, z));

        /// <summary>
        /// The rotation travels as four plain floats, in x, y, z, w order.
        /// </summary>
        [PunRPC] public void RPC_FinalAscentCrateDown(int id, float x, float y, float z,
                                                     float qx, float qy, float qz, float qw) =>
            FinalAscentSupplyDrop.Settle(id, new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw));
    }
}
