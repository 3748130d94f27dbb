using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class ExtremeWeatherTests
    {
        public ExtremeWeatherTests(PluginFixture start)
        {
        }

        private static Character Climber()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            Character scout = PhotonNetwork.Instantiate("Character", new Vector3(0f, 2f, 10f), Quaternion.identity).GetComponent<Character>();
            Host.RunFrames(3);
            Assert.Equal(scout, Character.localCharacter);
            return scout;
        }

        private static TfaWeatherParams Fierce => new TfaWeatherParams { Tier = 3, Warn = false };

        [Fact]
        public void BlackoutTiresAnUnlitClimber()
        {
            Character scout = Climber();
            Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "dark", Fierce));
            try
            {
                Host.RunFrames(5);
                Assert.NotNull(GameObject.Find("FA_Blackout"));
                Host.PressKey(Key.F);
                Assert.True(Host.RunFramesUntil(() => scout.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) > 0f, 4000),
                    "the dark never tired the unlit climber");
            }
            finally
            {
                TfaWeather.Stop("testmod");
                Host.RunFrames(2);
                Object.Destroy(scout.gameObject);
            }
        }
    }
}
