using System.Linq;
using Photon.Pun.StandIn;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class BuildAbortTests
    {
        public BuildAbortTests(PluginFixture start)
        {
        }

        private static void Push(string caption) => Object.FindObjectsOfType<Button>().Last(b => b.gameObject.activeInHierarchy
            && b.GetComponentInChildren<TMP_Text>(true)?.text == FinalAscentText.Get(caption)).onClick.Invoke();

        // A run started at the airport's pass: the window's Start reaches the kiosk's load, the island's build begins.
        private static void StartRun()
        {
            PhotonHost.StartOffline("abort");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker;
            pass.StartGame();
            Push("tab.setup");
            Push("button.start");
            Assert.True(Host.RunFramesUntil(() => FinalAscentBuilder.Building, 300));
        }

        // Leaving for the title while the build waits for the scene to settle ends the build; the next run builds.
        [Fact]
        public void TitleDuringTheBuildEndsItAndTheNextRunBuildsAgain()
        {
            try
            {
                StartRun();
                Host.LoadScene("Title");
                Assert.True(Host.RunFramesUntil(() => !FinalAscentBuilder.Building, 180));

                StartRun();
                Assert.True(Host.RunFramesUntil(() => FinalAscentBuilder.Ready && !FinalAscentBuilder.Building, 900));
            }
            finally
            {
                Host.LoadScene("Title");
            }
        }
    }
}
