// Stand-in of Photon.Realtime.ConnectionHandler (Photon PUN 2, assembly PhotonUnityNetworking), written from the mod's callers in src/.
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>Keeps a client's connection alive; offline no fallback thread runs and no acks are sent.</summary>
    public class ConnectionHandler : MonoBehaviour
    {
        public LoadBalancingClient Client { get; set; }

        public bool DisconnectAfterKeepAlive;

        public int KeepAliveInBackground = 60000;

        public bool ApplyDontDestroyOnLoad = true;

        public int CountSendAcksOnly { get; private set; }

        public bool FallbackThreadRunning { get; private set; }
    }
}
