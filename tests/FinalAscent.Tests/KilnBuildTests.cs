using System.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class KilnBuildTests
    {
        public KilnBuildTests(PluginFixture start)
        {
        }

        // Job 5: a Kiln at twice its size gets the rib rocks of its grown surface, stood on the cone's stretched hull
        // from the stock rock kit of the segment's edges, up above where the vanilla hull ends.
        [Fact]
        public void KilnAtTwiceItsSizeGetsItsSurfaceRocks()
        {
            try
            {
                PhotonHost.StartOffline("kiln");
                Host.LoadScene("Airport");
                PhotonView kiosk = Object.FindFirstObjectByType<AirportCheckInKiosk>().photonView;
                kiosk.RPC("RPC_FinalAscentSetup", RpcTarget.All, 1811, "ch=S,K*200|cz=never");
                kiosk.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", TrueFinalAscent.FinalAscent.AscentMarker, new byte[0]);
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 600));

                Transform root = FinalAscentChain.Instances[1].Root.transform;
                Transform rocks = root.Find("VolcanoModel/" + FinalAscentGrow.KilnRocksName);
                Assert.NotNull(rocks);
                Transform[] placed = rocks.Cast<Transform>().ToArray();
                Assert.NotEmpty(placed);
                Assert.All(placed, r => Assert.Equal("TFA_KilnRock Rock", r.name));
                Assert.Contains(placed, r => r.position.y > root.position.y + FinalAscentGrow.KilnBands[1]);
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }
    }
}
