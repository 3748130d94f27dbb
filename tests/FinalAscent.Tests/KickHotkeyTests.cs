using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class KickHotkeyTests
    {
        public KickHotkeyTests(PluginFixture start)
        {
        }

        [Fact]
        public void KeyKicksThroughTheGamesKickAndTheFlagClearsAfterTheAnimation()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            scout.data.fullyConscious = true;
            scout.data.currentStamina = 1f;
            try
            {
                // Switched off, the key does nothing.
                Plugin.KickHotkeyOn.Value = false;
                Host.PressKey(Plugin.KickKey.Value);
                Host.RunFrames(1);
                Assert.False(scout.data.isKicking);

                // The host's setting rides the room; on again, the key kicks.
                Plugin.KickHotkeyOn.Value = true;
                Host.RunFrames(150);
                Assert.Equal(true, PhotonNetwork.CurrentRoom.CustomProperties[KickHotkey.RoomKey]);
                Host.PressKey(Plugin.KickKey.Value);
                Host.RunFrames(1);
                Assert.True(scout.data.isKicking);

                // A kick flag left on is cleared once the one-second animation is over.
                Host.RunFrames(70);
                Assert.False(scout.data.isKicking);

                // Too tired: no kick.
                scout.data.currentStamina = 0f;
                Host.PressKey(Plugin.KickKey.Value);
                Host.RunFrames(1);
                Assert.False(scout.data.isKicking);
            }
            finally
            {
                Plugin.KickHotkeyOn.Value = true;
            }
        }
    }
}
