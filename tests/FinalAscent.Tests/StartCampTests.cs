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
    public class StartCampTests
    {
        public StartCampTests(PluginFixture start)
        {
        }

        // Job 10: a run opening on the Alpine gets its start camp's plateau in the Alpine's start style: the gate
        // over the hiker path stands of the boulders the style names, in the ice the style paints its rocks with.
        [Fact]
        public void AlpineStartCampsGateStandsInTheStylesIce()
        {
            try
            {
                PhotonHost.StartOffline("start");
                Host.LoadScene("Airport");
                PhotonView kiosk = Object.FindFirstObjectByType<AirportCheckInKiosk>().photonView;
                kiosk.RPC("RPC_FinalAscentSetup", RpcTarget.All, 1813, "ch=A,M|cz=never");
                kiosk.RPC("BeginIslandLoadRPC", RpcTarget.All, "WilIsland", TrueFinalAscent.FinalAscent.AscentMarker, new byte[0]);
                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 600));

                Transform[] gate = FinalAscentStartCamp.Holder.GetComponentsInChildren<Transform>()
                    .Where(t => t.name == "FA_StartGateRock").ToArray();
                Assert.Equal(2, gate.Length);
                Assert.All(gate, r => Assert.Equal("M_Rock_ice", r.GetComponent<MeshRenderer>().sharedMaterial.name));
            }
            finally
            {
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Host.LoadScene("Title");
            }
        }
    }
}
