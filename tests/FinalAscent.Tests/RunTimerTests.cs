/*
 * Drives the daily run's clock. The test publishes the daily map, writes a run start 3725.2
 * seconds before now into the room, and lets two frames pass so the clock canvas can appear and
 * read it. Each press of the Run Timer Key then toggles the canvas and the Show Run Timer setting
 * together. Cleanup turns the timer back on, unpublishes the daily map and leaves for the Airport.
 */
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
    public class RunTimerTests
    {
        public RunTimerTests(PluginFixture start)
        {
        }

        // On the daily map the timer shows the run's time since its start as h:mm:ss; the Run Timer Key hides
        // and shows it and writes Show Run Timer.
        [Fact]
        public void DailyRunShowsItsTimeAndTheKeyHidesAndShowsIt()
        {
            PhotonHost.StartOffline("daily");
            Host.LoadScene("WilIsland");
            Ascent.Active = true;
            FinalAscentDaily.Publish(true);
            // 3725.2 s is 1 h 2 min 5.2 s, so the label reads 1:02:05, and a few seconds of frames
            // still leave it starting with 1:02:0.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [FinalAscentDailyRun.StartKey] = PhotonNetwork.Time - 3725.2 });
            try
            {
                Host.RunFrames(2);
                GameObject clock = GameObject.Find("FA_RunClockCanvas");
                Assert.True(clock.activeSelf);
                Assert.StartsWith("1:02:0", clock.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                Assert.True(clock.GetComponent<Canvas>().enabled);

                // The key is read from the setting, so the test follows whatever key is bound.
                Host.PressKey(Plugin.RunClockKey.Value);
                Host.RunFrames(1);
                Assert.False(Plugin.RunClockShown.Value);
                Assert.False(clock.GetComponent<Canvas>().enabled);

                Host.PressKey(Plugin.RunClockKey.Value);
                Host.RunFrames(1);
                Assert.True(Plugin.RunClockShown.Value);
                Assert.True(clock.GetComponent<Canvas>().enabled);
            }
            finally
            {
                // Restored here because the key press writes the setting itself.
                Plugin.RunClockShown.Value = true;
                FinalAscentDaily.Publish(false);
                Ascent.Active = false;
                Host.LoadScene("Airport");
                Host.RunFrames(1);
            }
        }
    }
}
