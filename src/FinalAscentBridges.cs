using Photon.Pun;
using UnityEngine;

namespace TrueFinalAscent
{
    /// <summary>
    /// Breakable bridges the network cannot keep in step (copied bridges without a live view) are
    /// disarmed: their breaking is switched off, so a bridge never breaks on one client only.
    /// </summary>
    internal static class FinalAscentBridges
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>Disarms every breakable bridge without a live view; logs how many of how many.</summary>
        internal static void Disarm()
        {
            int all = 0, disarmed = 0;
            foreach (BreakableBridge bridge in Object.FindObjectsByType<BreakableBridge>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (bridge == null) continue;
                all++;
                PhotonView view = bridge.GetComponentInParent<PhotonView>(true);
                if (view != null && view.ViewID != 0) continue;
                if (bridge.enabled)
                {
                    bridge.enabled = false;
                    disarmed++;
                }
            }
            Plugin.Log.LogInfo(Tag + " Bridges: " + disarmed + " of " + all + " breakable bridge(s) disarmed (no live view).");
        }
    }
}
