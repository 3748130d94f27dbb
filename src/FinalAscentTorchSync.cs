using Photon.Pun;

namespace TrueFinalAscent
{
    // Sits on every character's view (FinalAscentTorchAttach adds it) and carries whether that
    // character's flashlight burns, so every client lights the same beams.
    internal sealed class FinalAscentTorchSync : MonoBehaviourPun
    {
        /// <summary>The flashlight of this view's character burns.</summary>
        internal bool On;

        /// <summary>Tells everyone whether the character's flashlight burns.</summary>
        internal static void Send(Character who, bool on)
        {
            FinalAscentTorchSync sync = who != null ? who.GetComponentInParent<FinalAscentTorchSync>() : null;
            if (sync == null || sync.On == on) return;
            if (PhotonNetwork.InRoom && sync.photonView != null)
                sync.photonView.RPC(nameof(RPC_FinalAscentTorch), RpcTarget.All, on);
            else
                sync.RPC_FinalAscentTorch(on);
        }

        /// <summary>Whether the character's flashlight burns, as its owner last said.</summary>
        internal static bool Of(Character who)
        {
            FinalAscentTorchSync sync = who != null ? who.GetComponentInParent<FinalAscentTorchSync>() : null;
            return sync != null && sync.On;
        }

        [PunRPC]
        private void RPC_FinalAscentTorch(bool on)
        {
            On = on;
        }
    }
}
