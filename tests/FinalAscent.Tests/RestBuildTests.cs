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
    public class RestBuildTests
    {
        public RestBuildTests(PluginFixture start)
        {
        }

        // Job 20: a Gloom at four times its size gets a rest on an island in its swamp, finished after generation
        // with the roof on its posts, leaves copied from the jungle camp's bush on it, the light beam over the camp
        // and three seats of the camp fire's log around it.
        [Fact]
        public void LongGloomsRestGetsItsRoofBeamSeatsAndLeaves()
        {
            try
            {
                PhotonHost.StartOffline("rest");
                Host.LoadScene("Airport");
                PhotonView kiosk = Object.FindFirstObjectByType<AirportCheckInKiosk>().photonView;
                kiosk.RPC("RPC_FinalAscentSetup", RpcTarget.All, 1812, "ch=S,G*400|cz=never");
                kiosk.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", TrueFinalAscent.FinalAscent.AscentMarker, new byte[0]);
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 600));

                Transform rest = FinalAscentChain.Instances[1].Root.transform.Find("Swamp_Segment/" + FinalAscentGrow.RestHolderName);
                Assert.NotNull(rest);
                Transform roof = rest.Find("TFA_RestRoof");
                Assert.NotNull(roof);
                Assert.Equal(4, roof.GetComponentsInChildren<CapsuleCollider>().Length);
                Assert.Contains(roof.GetComponentsInChildren<Transform>(), t => t.name == "TFA_RestLeaves");
                Transform beam = rest.Find("TFA_RestBeam");
                Transform[] seats = rest.Cast<Transform>().Where(t => t.name == "TFA_RestSeat").ToArray();
                Assert.Equal(3, seats.Length);
                Assert.All(seats, seat => Assert.True(Vector3.Distance(seat.position, beam.position) < 4f));
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }
    }
}
