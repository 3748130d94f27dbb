using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Zorro.Core;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class IslandStartTests
    {
        public IslandStartTests(PluginFixture start)
        {
        }

        // The pass's Start on a custom run: the kiosk's start (the mod's prefix and finalizer) keeps the custom-run
        // flag up because the kiosk's load opened the loading screen; the island loads with its objects and the
        // load runs InitializeMap on the island's map.
        [Fact]
        public void PassStartLoadsTheIslandThroughTheKiosk()
        {
            PhotonHost.StartOffline("start");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.ascentIndex = 3;
            FinalAscentCustomRun.Pending = true;
            try
            {
                pass.StartGame();
                FinalAscentCustomRun.Pending = false;
                Assert.True(RunSettings.IsCustomRun);

                Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
                Assert.Equal("WilIsland", SceneManager.GetActiveScene().name);
                Assert.Equal(3, Ascents.currentAscent);
                MapHandler map = Singleton<MapHandler>.Instance;
                Assert.Equal(6, map.segments.Length);
                Assert.Contains(Biome.BiomeType.Peak, map.biomes);
                Assert.NotNull(Object.FindFirstObjectByType<LevelGeneration>());
                Assert.NotNull(Singleton<OrbFogHandler>.Instance);
                Assert.NotNull(GUIManager.instance.bar);
            }
            finally
            {
                FinalAscentCustomRun.Pending = false;
                RunSettings.IsCustomRun = false;
                Host.LoadScene("Airport");
            }
        }
    }
}
