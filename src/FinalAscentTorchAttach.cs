using HarmonyLib;
using Photon.Pun;

namespace TrueFinalAscent
{
    /// <summary>
    /// Puts the torch component on every character object.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentTorchAttach
    {
        private static void Postfix(Character __instance)
        {
            PhotonView pv = __instance.GetComponentInParent<PhotonView>();
            // Characters without a PhotonView are skipped, and a view that already has the torch
            // is not given a second one.
            if (pv == null || pv.GetComponent<FinalAscentTorchSync>() != null)
            {
                return;
            }
            pv.gameObject.AddComponent<FinalAscentTorchSync>();
            // PhotonView caches the RPC-bearing MonoBehaviours when it wakes up.
            // Without this refresh the torch RPCs have no receiver.
            pv.RefreshRpcMonoBehaviourCache();
        }
    }
}
