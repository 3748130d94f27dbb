using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class NetPatienceTests
    {
        public NetPatienceTests(PluginFixture start)
        {
        }

        // Connected, the peer's resend count and disconnect timeout are raised to 15 and 15 s within a second,
        // and set back when something else lowers them; with the setting off they are left alone.
        [Fact]
        public void ConnectedPeerGetsTheRaisedResendsAndTimeout()
        {
            PhotonHost.StartOffline("airport");
            var peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            try
            {
                Host.RunFrames(70);
                Assert.Equal(15, peer.SentCountAllowance);
                Assert.Equal(15000, peer.DisconnectTimeout);

                peer.DisconnectTimeout = 10000;
                Host.RunFrames(70);
                Assert.Equal(15000, peer.DisconnectTimeout);

                Plugin.NetPatienceOn.Value = false;
                peer.SentCountAllowance = 7;
                Host.RunFrames(70);
                Assert.Equal(7, peer.SentCountAllowance);
            }
            finally
            {
                Plugin.NetPatienceOn.Value = true;
            }
        }
    }
}
