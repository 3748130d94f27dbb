/*
 * Checks what happens when a Cure-All boils over. It calls ItemCooking's private
 * CookingExplodeImpl through AccessTools on a bare object named like a spawned Cure-All. The
 * climber is made conscious and petrified at 30. Three bursts then test distance, the
 * CureAllBurstOn setting and a hit, and the result is checked again after the wait.
 */
using HarmonyLib;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Curse = CharacterAfflictions.STATUSTYPE;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class CureAllBurstTests
    {
        public CureAllBurstTests(PluginFixture start)
        {
        }

        // A Cure-All boiling over (ItemCooking's explosion) curses the climber within 8 m at once; five seconds
        // later the petrification is cured and the curse drains. Farther away, or with the setting off, nothing.
        [Fact]
        public void CookedCureAllCursesTheClimberInReachThenCuresThePetrification()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            GameObject body = Character.localCharacter.gameObject;
            Character scout = body.GetComponent<Character>();
            scout.data.fullyConscious = true;
            // The petrification set here is what the burst must leave in place at first and then
            // cure.
            scout.data.SetPetrify(30);
            CharacterAfflictions afflictions = scout.refs.afflictions;
            var bottle = new GameObject("Cure-All(Clone)");
            bottle.AddComponent<Item>();
            ItemCooking cooking = bottle.AddComponent<ItemCooking>();
            var explode = AccessTools.Method(typeof(ItemCooking), "CookingExplodeImpl");
            try
            {
                bottle.transform.position = new Vector3(20f, 1f, 0f);
                explode.Invoke(cooking, null);
                Host.RunFrames(1);
                Assert.Equal(0f, afflictions.GetCurrentStatus(Curse.Curse));

                // The next two bursts are from the same 3 m spot, once off and once on, so only
                // the setting differs.
                Plugin.CureAllBurstOn.Value = false;
                bottle.transform.position = new Vector3(3f, 1f, 0f);
                explode.Invoke(cooking, null);
                Host.RunFrames(1);
                Assert.Equal(0f, afflictions.GetCurrentStatus(Curse.Curse));

                Plugin.CureAllBurstOn.Value = true;
                explode.Invoke(cooking, null);
                Host.RunFrames(1);
                Assert.Equal(1f, afflictions.GetCurrentStatus(Curse.Curse));
                Assert.Equal(30, scout.data.petrifyAmount);

                // 60 * 5 + 130 = 430 frames: long enough for the cure to land and for the curse to
                // drain from 1 into 0.8–0.9.
                Host.RunFrames(60 * 5 + 130);
                Assert.Equal(0, scout.data.petrifyAmount);
                Assert.InRange(afflictions.GetCurrentStatus(Curse.Curse), 0.8f, 0.9f);
            }
            finally
            {
                // Puts the setting back on whatever the asserts did.
                Plugin.CureAllBurstOn.Value = true;
                Object.Destroy(bottle);
                Object.Destroy(body);
            }
        }
    }
}
