using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class ApocalypseJobTests
    {
        public ApocalypseJobTests(PluginFixture start)
        {
        }

        // The Apocalypse window opened from the airport's boarding pass.
        private static BoardingPass OpenWindow()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            FinalAscentApocalypse.Choose(true);
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            BoardingPass pass = Object.FindObjectOfType<BoardingPass>(true);
            FinalAscentApoWindow.Show(pass);
            return pass;
        }

        private static T Window<T>(string field) =>
            (T)AccessTools.Field(typeof(FinalAscentApoWindow), field)
                .GetValue(AccessTools.Field(typeof(FinalAscentApoWindow), "_instance").GetValue(null));

        // The pass's start with the window's choices: the island is loaded.
        private static void StartRun(BoardingPass pass)
        {
            FinalAscentApoWindow.CloseWithPass();
            pass.Open();
            pass.StartGame();
            Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
        }

        private static void Stop()
        {
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            FinalAscentApocalypse.Choose(false);
            Host.LoadScene("Airport");
            Host.RunFrames(2);
        }

        // Every weather the cycle rolls at every place, 300 rolls each.
        private static HashSet<string> Rolled()
        {
            var dice = new System.Random(1234);
            var keys = new HashSet<string>();
            foreach (Place place in System.Enum.GetValues(typeof(Place)))
                for (int i = 0; i < 300; i++)
                {
                    WeatherRoll roll = FinalAscentWeatherCycle.Roll(place, true, (a, b) => dice.Next(a, b));
                    if (!roll.Empty) keys.Add(roll.Entry.Key);
                }
            return keys;
        }

        // Job 33: unticking every weather in the window keeps the last one ticked; the others go into the room at
        // the start and the cycle rolls only the last.
        [Fact]
        public void UntickedWeathersGoIntoTheRoomAndAreNeverRolled()
        {
            try
            {
                BoardingPass pass = OpenWindow();
                var checks = Window<Dictionary<string, Toggle>>("_checks");
                foreach (Toggle check in checks.Values) check.isOn = false;
                string last = checks.Keys.Last();
                Assert.True(checks[last].isOn);

                StartRun(pass);
                var room = (string)PhotonNetwork.CurrentRoom.CustomProperties[FinalAscentApoPicks.RoomKey];
                Assert.Contains(checks.Keys.First(), room.Split(','));
                Assert.DoesNotContain(last, room.Split(','));
                Assert.Equal(new[] { last }, Rolled());
            }
            finally
            {
                FinalAscentApoPicks.AllOn();
                Stop();
            }
        }

        // Job 40: the Cactus Ball button makes the local climber a ball once landed on the island, and the cycle
        // never rolls the Cactus Rain.
        [Fact]
        public void CactusBallButtonRollsTheClimberUpAndDropsTheCactusRain()
        {
            Button ball = null;
            GameObject body = null;
            try
            {
                BoardingPass pass = OpenWindow();
                ball = Window<Button>("_ball");
                ball.onClick.Invoke();
                StartRun(pass);
                body = PhotonNetwork.Instantiate("Character", Vector3.zero, Quaternion.identity);
                Character scout = body.GetComponent<Character>();
                scout.data.isGrounded = true;
                Assert.True(Host.RunFramesUntil(() => FinalAscentBallBody.IsBall(scout), 300), "no ball");
                Assert.DoesNotContain("cactusrain", Rolled());
            }
            finally
            {
                if (body != null) Object.Destroy(body);
                FinalAscentSpecialModes.SetSize(FinalAscentSize.Mode.None);
                Stop();
            }
        }
    }
}
