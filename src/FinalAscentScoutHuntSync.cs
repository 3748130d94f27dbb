using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// The Darkness hunt's relay on every character's photon view: when the chased player's
    /// client lets the Scoutmaster go (FinalAscentScoutHunt.Loose), every client releases him.
    public class FinalAscentScoutHuntSync : MonoBehaviour
    {
        /// <summary>
        /// Sent with RpcTarget.All over the chased player's own view, so the sender runs this too
        /// and does not release him locally a second time. The view ID names the chased player;
        /// Retreat hands him back to the game as "discovered" on the Scoutmaster's owner. An
        /// unknown ID still releases him, only without a chased player, as the sender's own
        /// fallback does.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentScoutOff(int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            Character chased = view != null ? view.GetComponent<Character>() : null;
            if (chased == null && view != null)
            {
                chased = view.GetComponentInChildren<Character>();
            }

            FinalAscentScoutHunt.Retreat(chased);
        }
    }

    /// Adds the hunt's relay to every character's photon view and refreshes its RPC cache.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentScoutHuntAttach
    {
        /// <summary>
        /// Character.Awake runs for remote characters too, so the release reaches every client.
        /// </summary>
        static void Postfix(Character __instance)
        {
            // The view may sit on the character's own object or on an ancestor.
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null) return;
            // One relay per view keeps a second handler of the same name off it.
            if (view.GetComponent<FinalAscentScoutHuntSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentScoutHuntSync>();
            // PUN caches a view's RPC-receiving components; without the refresh the new one is
            // not found.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
