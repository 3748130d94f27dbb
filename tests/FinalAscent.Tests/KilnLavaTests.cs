/*
 * Checks that the Kiln lava setting reaches both the built map and the lava note the host
 * announces. The test turns the setting off and builds a seed. It then finds each lava-river
 * spawner by its parent segment's name, and switches to the daily seed with an empty variant
 * property to see the note flip back. The finally block restores the setting and waits out any
 * build before returning to the Airport, because every test in the "plugin" collection shares one
 * plugin.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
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

        // Job 14, "Generate Lava Falls in Kiln" off: the host announces a map without lava and the build clears the
        // rivers of the Kiln's lava-river spawners, not the Caldera's. The daily map keeps its lava whatever the setting.
        [Fact]
        public void SettingOffClearsTheKilnsLavaRiversButNotTheDailyMapsOrTheCalderas()
        {
            try
            {
                // The setting must be off before Build runs, since both the note and the cleared
                // rivers come from the build.
                Plugin.KilnLavaFallsOn.Value = false;
                MountainBuildTests.Build(1401, "");
                Assert.Equal("nolava", FinalAscentDelivery.LavaNote());
                PropSpawner kiln = Spawner("Volcano_Segment");
                PropSpawner caldera = Spawner("Caldera_Segment");
                Assert.Empty(kiln.spawned);
                Assert.Equal(0, kiln.transform.childCount);
                Assert.Equal(0, kiln.nrOfSpawns);
                // The Caldera's spawner is left whole: its child count still matches its spawn
                // count.
                Assert.Equal(caldera.nrOfSpawns, caldera.transform.childCount);
                Assert.NotEmpty(caldera.spawned);

                // An empty FAv drops any variant left in the room, so the daily seed alone decides
                // the note.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["FAv"] = "" });
                Ascent.Active = true;
                Ascent.Seed = FinalAscentDaily.Today;
                Assert.Equal("lava", FinalAscentDelivery.LavaNote());
            }
            finally
            {
                Plugin.KilnLavaFallsOn.Value = true;
                // Waits up to 600 frames for any build still running before the scene changes.
                Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 600);
                Ascent.Active = false;
                Host.LoadScene("Airport");
            }
        }

        private static PropSpawner Spawner(string segment)
        {
            // Matches the parent's name as well because each segment holds its own "LavaRivers";
            // when nothing matches, Find returns null and the asserts fail.
            return System.Array.Find(Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None), s => s.name == "LavaRivers" && s.transform.parent.name == segment);
        }
    }
}
