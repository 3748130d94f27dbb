using HarmonyLib;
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

        // Job 24: the key kicks through the game's kick, which fells the mate it reaches; the mod records the kicked
        // mate.
        [Fact]
        public void KeyKicksThroughTheGamesKickAndTheFlagClearsAfterTheAnimation()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            Character mate = PhotonNetwork.Instantiate("Character", body.transform.position + scout.data.lookDirection * 2f, Quaternion.identity).GetComponent<Character>();
            mate.photonView.OwnerActorNr = PhotonHost.Join("mate", "mate-id").ActorNumber;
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
                Assert.True(Host.RunFramesUntil(() => mate.data.fallSeconds > 0f, 30), "the kick did not fell the mate");
                Assert.Equal(mate.photonView.ViewID, AccessTools.StaticFieldRefAccess<int>(typeof(FinalAscentBadgeMoves), "_kicked"));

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
                Object.Destroy(mate.gameObject);
            }
        }
    }
}
