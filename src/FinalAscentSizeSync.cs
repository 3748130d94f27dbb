using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// The size rules' relay on every character's photon view: a mega body's snapping hold
    /// (FinalAscentMegaRules) and a small body's flutter (FinalAscentSizeFlutter) are decided on
    /// the bearer's client and sent to everyone over the bearer's own view.
    public class FinalAscentSizeSync : MonoBehaviour
    {
        // The character this view belongs to, set when the relay is attached.
        internal Character Who;

        private Character Bearer()
        {
            if (Who == null)
            {
                Who = GetComponent<Character>();
                if (Who == null) Who = GetComponentInChildren<Character>();
            }
            return Who;
        }

        /// <summary>
        /// The hold under the view <paramref name="holderViewId"/> starts to give way on every
        /// client: its FinalAscentSizeSnap (added on first use) begins the wind-up and break, and
        /// the bearer is the one charged for it. A snap already underway is not started twice, and
        /// a view that is gone or cannot be torn is ignored.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentSnap(int holderViewId)
        {
            FinalAscentSizeSnap.Hear(holderViewId, Bearer());
        }

        /// <summary>
        /// Every client records whether the bearer flutters: FinalAscentFlutterShow flaps the
        /// body and plays the wings, and FinalAscentMiniGravity reads it through Flapping for
        /// remote bodies.
        /// </summary>
        [PunRPC]
        public void RPC_FinalAscentFlutter(bool on)
        {
            FinalAscentFlutterShow.Hear(Bearer(), on);
        }
    }

    /// Adds the size relay to every character's photon view and refreshes its RPC cache.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentSizeSyncAttach
    {
        /// <summary>
        /// Character.Awake runs for remote characters too, so a snap or flutter reaches every
        /// client.
        /// </summary>
        static void Postfix(Character __instance)
        {
            // The view may sit on the character's own object or on an ancestor.
            PhotonView view = __instance.GetComponentInParent<PhotonView>();
            if (view == null) return;
            // One relay per view keeps a second handler of the same name off it.
            if (view.GetComponent<FinalAscentSizeSync>() != null) return;
            view.gameObject.AddComponent<FinalAscentSizeSync>().Who = __instance;
            // PUN caches a view's RPC-receiving components; without the refresh the new one is
            // not found.
            view.RefreshRpcMonoBehaviourCache();
        }
    }
}
