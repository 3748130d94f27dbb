using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class TallyDeathTests
    {
        public TallyDeathTests(PluginFixture start)
        {
        }

        // With the Apocalypse on, a death in a run (Character.RPCA_Die) is booked in the weather report against the
        // weather the dice started; a climber who arrived less than five seconds ago is not counted.
        [Fact]
        public void DeathIsChargedToTheWeatherButNotInTheArrivalGrace()
        {
            PhotonHost.StartOffline("apocalypse");
            Host.LoadScene("WilIsland");
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [FinalAscentApocalypse.RoomKey] = true });
            Character settled = Character.localCharacter;
            FinalAscentWeather.Start("rain", 0f);
            try
            {
                Host.RunFrames(60 * 6);
                GameObject freshBody = PhotonNetwork.Instantiate("Character", new Vector3(5f, 0f, 0f), Quaternion.identity);
                Character fresh = freshBody.GetComponent<Character>();
                Host.RunFrames(60);
                fresh.RPCA_Die(fresh.Center);
                Assert.Null(PhotonNetwork.CurrentRoom.CustomProperties["APOBD"]);

                settled.RPCA_Die(settled.Center);
                Assert.Matches("(^|;)(x\\.)?rain=1(;|$)", (string)PhotonNetwork.CurrentRoom.CustomProperties["APOBD"]);
            }
            finally
            {
                FinalAscentWeather.Stop();
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [FinalAscentApocalypse.RoomKey] = null });
                Host.LoadScene("Airport");
                Host.RunFrames(2);
            }
        }
    }
}
