using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    // Carries the food RPCs on the characters' PhotonViews.
    public class FinalAscentFoodSync : MonoBehaviour
    {
        /// <summary>
        /// Scattered food drops; the three arrays are handed on as they arrive.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentFoodRain(float[] spots, byte[] looks, int[] ids)
        {
            FinalAscentFoodLook.Spawn(spots, looks, ids);
        }

        // Growing shrooms or bushes, planted on every client.
        [PunRPC]
        public void RPC_FinalAscentFoodGrow(
            float[] spots, byte[] kinds, byte[] looks, int[] ids, int[] masks)
        {
            FinalAscentFoodGarden.Plant(spots, kinds, looks, ids, masks);
        }

        // A bite taken somewhere else.
        [PunRPC]
        public void RPC_FinalAscentFoodEaten(int id, int slot, Vector3 at, bool boom)
        {
            FinalAscentFoodFrenzy.Heard(id, slot, at, boom);
        }
    }

    // Adds the RPC component beside each character's PhotonView and
    // refreshes the view's RPC cache so it is found.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentFoodAttach
    {
        /// <summary>
        /// Character.Awake can run more than once per view, so an existing component is left alone
        /// and only one copy of each RPC target exists.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            var view = __instance.GetComponentInParent<PhotonView>();
            if (view == null || view.GetComponent<FinalAscentFoodSync>() != null)
            {
                return;
            }

            view.gameObject.AddComponent<FinalAscentFoodSync>();
            // Without the refresh, a view that cached its RPC targets before this component was
            // added would not find the food RPCs.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
