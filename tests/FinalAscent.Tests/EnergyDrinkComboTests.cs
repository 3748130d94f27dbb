/*
 * Spawns two energy drinks beside the local climber in the airport and drinks them one after
 * another, checking the afflictions list with the energy-combo setting on and then off. The shared
 * Drink helper equips an item and clicks the use button.
 */
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    /// <summary>
    /// Tests in the "plugin" collection share one fixture and run one at a time, so the setting
    /// toggled below cannot leak into a parallel test.
    /// </summary>
    [Collection("plugin")]
    public class EnergyDrinkComboTests
    {
        /// <summary>
        /// xUnit passes in the collection's PluginFixture; the body needs nothing from it.
        /// </summary>
        public EnergyDrinkComboTests(PluginFixture start)
        {
        }

        // A second energy drink inside the first's boost becomes 13 s of energy and infinite stamina, then drowsiness.
        [Fact]
        public void SecondDrinkBecomesTheComboAndItsDrowsinessFollows()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            CharacterAfflictions afflictions = scout.refs.afflictions;
            GameObject first = PhotonNetwork.Instantiate("0_Items/Energy Drink", scout.Center, Quaternion.identity);
            GameObject second = PhotonNetwork.Instantiate("0_Items/Energy Drink", scout.Center, Quaternion.identity);
            try
            {
                Drink(scout, first);
                Assert.Single(afflictions.afflictionList, a => a is Affliction_FasterBoi);

                Drink(scout, second);
                Assert.Contains(afflictions.afflictionList, a => a is Affliction_FasterBoi && a.totalTime == 13f);
                Assert.Contains(afflictions.afflictionList, a => a is Affliction_InfiniteStamina);
                Assert.Equal(2, afflictions.afflictionList.Count(a => a is Affliction_FasterBoi));

                // 1440 frames (24 s if frames run at 60 per second) carries play well past the 13
                // s boost, into the drowsiness that follows it.
                Host.RunFrames(60 * 24);
                // Ten ticks of 0.1, less what the game lets drowsiness fade meanwhile.
                Assert.InRange(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy), 0.8f, 1f);

                // With the setting off, a second drink stacks as the game has it.
                Plugin.EnergyComboOn.Value = false;
                // Emptied so the count of two below comes from these two drinks alone, not from
                // the combo's leftovers.
                afflictions.afflictionList.Clear();
                Drink(scout, first);
                Drink(scout, second);
                Assert.Equal(2, afflictions.afflictionList.Count(a => a is Affliction_FasterBoi));
                Assert.DoesNotContain(afflictions.afflictionList, a => a is Affliction_InfiniteStamina);
            }
            finally
            {
                // Restored in finally so a failed assert still leaves the setting on for the
                // collection's later tests.
                Plugin.EnergyComboOn.Value = true;
                Object.Destroy(first);
                Object.Destroy(second);
                Object.Destroy(body);
            }
        }

        // The drink picked up, a click of the use button.
        private static void Drink(Character scout, GameObject drink)
        {
            drink.GetComponent<Item>().Interact(scout);
            Host.HoldMouseButton(0);
            // A frame with the button held lets the game see the press before it is released.
            Host.RunFrames(1);
            Host.ReleaseMouseButton(0);
            Host.RunFrames(1);
        }
    }
}
