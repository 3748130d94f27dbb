/*
 * Adds FinalAscentSeaHazardSync to each character's PhotonView once on Awake and refreshes
 * Photon's RPC cache so the new component can receive calls.
 */
using HarmonyLib;
using Photon.Pun;

namespace TrueFinalAscent
{
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class FinalAscentSeaHazardAttach
    {
        private static void Postfix(Character __instance)
        {
            var pv = __instance.GetComponentInParent<PhotonView>();
            if (pv == null || pv.GetComponent<FinalAscentSeaHazardSync>() != null) { return; }
            pv.gameObject.AddComponent<FinalAscentSeaHazardSync>();
            pv.RefreshRpcMonoBehaviourCache();
        }
    }
}
