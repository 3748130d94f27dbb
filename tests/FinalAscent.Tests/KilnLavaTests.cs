using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Ascent = TrueFinalAscent.FinalAscent;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class KilnLavaTests
    {
        public KilnLavaTests(PluginFixture start)
        {
        }

        // "Generate Lava Falls in Kiln" off: the host announces a map without lava and the build's clearing step
        // empties the Kiln's lava-river spawners, not the Caldera's. The daily map keeps its lava whatever the setting.
        [Fact]
        public void SettingOffClearsTheKilnsLavaRiversButNotTheDailyMapsOrTheCalderas()
        {
            PhotonHost.StartOffline("kiln");
            Host.LoadScene("WilIsland");
            PropSpawner kiln = Spawner("Volcano_Segment");
            PropSpawner caldera = Spawner("Caldera_Segment");
            try
            {
                Assert.Equal("lava", FinalAscentDelivery.LavaNote());
                Plugin.KilnLavaFallsOn.Value = false;
                Assert.Equal("nolava", FinalAscentDelivery.LavaNote());

                FinalAscentKilnLava.Clear();
                Assert.Empty(kiln.spawned);
                Assert.Equal(0, kiln.transform.childCount);
                Assert.Equal(0, kiln.nrOfSpawns);
                Assert.Single(caldera.spawned);
                Assert.Equal(10, caldera.nrOfSpawns);

                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["FAv"] = "" });
                Ascent.Active = true;
                Ascent.Seed = FinalAscentDaily.Today;
                Assert.Equal("lava", FinalAscentDelivery.LavaNote());
            }
            finally
            {
                Ascent.Active = false;
                Plugin.KilnLavaFallsOn.Value = true;
                Host.LoadScene("Airport");
            }
        }

        private static PropSpawner Spawner(string segment)
        {
            return System.Array.Find(Object.FindObjectsByType<PropSpawner>(FindObjectsSortMode.None), s => s.transform.parent.name == segment);
        }
    }
}
