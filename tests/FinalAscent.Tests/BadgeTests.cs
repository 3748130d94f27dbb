/*
 * Checks that game events advance the plugin's badges and that its style reaches player names.
 * Each test drives play through an offline room, a loaded scene, spawned mates or zombies, and
 * weathers started through TfaWeather or the Apocalypse cycle. It then compares
 * FinalAscentBadges.Progress or Owned before and after. Island starts a run from the airport's
 * pass and waits for loading to end. Because FrameDelta, the Apocalypse choice, weathers and the
 * scene are shared, the tests restore them in finally blocks.
 */
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class BadgeTests
    {
        public BadgeTests(PluginFixture start)
        {
        }

        /// <summary>
        /// Reads the current progress on every access, so two reads around an event show what it
        /// added.
        /// </summary>
        private static float Meteorologist => FinalAscentBadges.Progress(FinalAscentBadges.Of("meteorologist"));

        /// <summary>
        /// The room value is boxed; if it is missing or not an int the pattern gives false, so a
        /// wait can poll before the cycle has written a phase.
        /// </summary>
        private static bool PhaseIs(FinalAscentWeatherCycle.Phase phase) =>
            PhotonNetwork.CurrentRoom.CustomProperties[FinalAscentWeatherCycle.PhaseKey] is int p && p == (int)phase;

        // A climber on the island, in a run started at the airport's pass.
        private static GameObject Island()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            // Include finds the pass even while its window is inactive; StartGame is called
            // without opening it.
            Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include).StartGame();
            Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
            return Character.localCharacter.gameObject;
        }

        // Job 84: the name the HUD shows over a player, and each player's name on the end card, is set up in the mod's
        // style, a size larger.
        [Fact]
        public void NamesOverAPlayerAndOnTheEndCardTakeTheModsStyle()
        {
            GameObject body = Island(), mate = null;
            try
            {
                // The first row and its font size are read before the mate joins, so size is the
                // base the 1.15 factor is checked against; a 20 pt base must become 23 pt.
                PlayerName row = Object.FindFirstObjectByType<UIPlayerNames>().playerNameText[0];
                float size = row.text.fontSize;
                mate = PhotonNetwork.Instantiate("Character", Vector3.forward * 3f, Quaternion.identity);
                // Giving the view a joined player's actor number makes this spawn the mate's
                // character, not a second local one.
                mate.GetComponent<PhotonView>().OwnerActorNr = PhotonHost.Join("mate", "mate-id").ActorNumber;
                // Two frames let the HUD bind the row to the new character.
                Host.RunFrames(2);
                Assert.Same(mate.GetComponent<Character>(), row.characterInteractable.character);
                Assert.Equal("mate", row.text.text);
                Assert.Equal(size * 1.15f, row.text.fontSize, 3);

                RunManager.Instance.EndGame();
                Host.RunFrames(2);
                EndScreenScoutWindow[] card = EndScreen.instance.GetComponentsInChildren<EndScreenScoutWindow>();
                // The end card shows one window for each character, mate included.
                Assert.Equal(Character.AllCharacters.Count, card.Length);
                Assert.All(card, one => Assert.Equal(one.character.characterName, one.scoutName.text));
                Assert.All(card, one => Assert.Equal(size * 1.15f, one.scoutName.fontSize, 3));
            }
            finally
            {
                Object.Destroy(body);
                if (mate != null) Object.Destroy(mate);
                Host.LoadScene("Title");
            }
        }

        // Job 82: a grab of a mate within reach, the first for a while, counts toward the helping hand.
        [Fact]
        public void GrabbingAMateCountsForTheHelpingHand()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            GameObject body = Character.localCharacter.gameObject;
            body.transform.position = new Vector3(0f, 2f, 0f);
            // One unit from the climber, so the mate is within reach.
            GameObject mate = PhotonNetwork.Instantiate("Character", new Vector3(1f, 2f, 0f), Quaternion.identity);
            try
            {
                // Progress is read before the 60 idle frames, so standing beside the mate must not
                // count by itself.
                float before = FinalAscentBadges.Progress(FinalAscentBadges.Of("helpinghand"));
                Host.RunFrames(60);
                body.GetComponent<Character>().refs.grabbing.Reach();
                // One reach adds exactly one.
                Assert.Equal(before + 1f, FinalAscentBadges.Progress(FinalAscentBadges.Of("helpinghand")));
            }
            finally
            {
                Object.Destroy(mate);
                Host.LoadScene("Title");
            }
        }

        // Job 82: the game's kick fells a chained zombie it reaches (one a mate's machine runs), which counts toward
        // self-defense.
        [Fact]
        public void KickingAChainedZombieCountsForSelfDefense()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            Character scout = Character.localCharacter;
            // Spawned two units along the climber's look direction, where the kick lands.
            GameObject zombie = PhotonNetwork.Instantiate("MushroomZombie", scout.transform.position + scout.data.lookDirection * 2f, Quaternion.identity);
            zombie.GetComponent<PhotonView>().OwnerActorNr = PhotonHost.Join("mate", "mate-id").ActorNumber;
            zombie.GetComponent<MushroomZombie>().currentState = MushroomZombie.State.Chained;
            try
            {
                float before = Progress("selfdefense");
                // Sent to All, the RPC also runs on this machine in the offline room, so the kick
                // plays here.
                scout.refs.view.RPC("RPCA_Kick", RpcTarget.All);
                // A fall time above zero is the sign the kick felled the zombie; the wait gives up
                // after 30 frames.
                Assert.True(Host.RunFramesUntil(() => zombie.GetComponent<Character>().data.fallSeconds > 0f, 30), "the kick did not fell the zombie");
                Assert.Equal(before + 1f, Progress("selfdefense"));
            }
            finally
            {
                Object.Destroy(zombie);
                Host.LoadScene("Title");
            }
        }

        // Each weather the Apocalypse cycle starts counts once toward the meteorologist, however long it runs.
        [Fact]
        public void EachWeatherOfTheCycleCountsOnceForTheMeteorologist()
        {
            FinalAscentApocalypse.Choose(true);
            GameObject body = Island();
            float frame = Host.FrameDelta;
            Host.FrameDelta = 1f;
            // Seeding Unity's Random makes the cycle's picks and timings the same on each run.
            Random.InitState(7);
            try
            {
                float before = Meteorologist;
                Assert.True(Host.RunFramesUntil(() => PhaseIs(FinalAscentWeatherCycle.Phase.Running), 400));
                // Twenty more frames inside the running weather must not add to the count, so it
                // counts per start, not per frame.
                Host.RunFrames(20);
                Assert.Equal(before + 1f, Meteorologist);
                Assert.True(Host.RunFramesUntil(() => PhaseIs(FinalAscentWeatherCycle.Phase.Rest), 400));
                Assert.True(Host.RunFramesUntil(() => PhaseIs(FinalAscentWeatherCycle.Phase.Running), 400));
                // The next Running after a Rest adds one more, two in all.
                Assert.Equal(before + 2f, Meteorologist);
            }
            finally
            {
                Host.FrameDelta = frame;
                FinalAscentApocalypse.Choose(false);
                Object.Destroy(body);
                Host.LoadScene("Airport");
                Host.RunFrames(2);
            }
        }

        // The Floor Is Lava, run through to its end with no heat taken: cool floor.
        [Fact]
        public void FloorLavaSurvivedWithoutHeatEarnsCoolFloor()
        {
            GameObject body = Island();
            // The climber keeps off the floor (he hangs on the wall) all through.
            body.GetComponent<Character>().data.isClimbing = true;
            // Twenty units up, away from the floor, for the whole weather.
            body.transform.position += Vector3.up * 20f;
            try
            {
                Assert.False(FinalAscentBadges.Owned(FinalAscentBadges.Of("coolfloor")));
                // The "testmod" caller id started here is the one that stops the weather later.
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "floorlava"));
                Assert.True(Host.RunFramesUntil(() => FinalAscentWeather.AppliedApi == "floorlava", 60 * 20));
                // 780 frames of the weather with no heat taken before it is stopped; the badge is
                // checked only after the stop.
                Host.RunFrames(60 * 13);
                Assert.Equal(TfaWeatherResult.Stopped, TfaWeather.Stop("testmod"));
                Host.RunFrames(3);
                Assert.True(FinalAscentBadges.Owned(FinalAscentBadges.Of("coolfloor")));
            }
            finally
            {
                TfaWeather.Stop("testmod");
                Object.Destroy(body);
                Host.LoadScene("Airport");
                Host.RunFrames(2);
            }
        }

        private static float Progress(string key) => FinalAscentBadges.Progress(FinalAscentBadges.Of(key));

        // Job 82: in an Apocalypse flood, the metres the climber swims with its head under the water count for
        // prodiver, and the bubbles a shut bag under the water sends up, popped at the climber, for oxygenjunkie.
        [Fact]
        public void FloodSwimAndItsBubblesAdvanceProdiverAndOxygenjunkie()
        {
            FinalAscentApocalypse.Choose(true);
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            Character scout = Character.localCharacter;
            GameObject body = scout.gameObject, bag = null;
            float swum = Progress("prodiver"), bubbles = Progress("oxygenjunkie");
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "flood", new TfaWeatherParams { Level = 40f, Warn = false }));
                // Waits up to 4000 frames for the rising water to cover the head.
                Assert.True(Host.RunFramesUntil(() => FinalAscentFlood.Covers(scout.Head), 4000), "the water never covered the climber");
                // Each frame a unit forward along the airport's floor under the water.
                float path = 0f;
                for (int i = 0; i < 10; i++)
                {
                    Vector3 was = scout.Center;
                    body.transform.position += Vector3.forward;
                    Host.RunFrames(1);
                    // The path adds up the distance the centre really moved, which may differ from
                    // the unit asked for each frame.
                    path += Vector3.Distance(was, scout.Center);
                }
                // The swim counts in metres: the path in units times unitsToMeters, to two
                // decimals.
                Assert.Equal(swum + path * CharacterStats.unitsToMeters, Progress("prodiver"), 2);

                // A bag one unit below the climber's centre, under the water, so its bubbles rise
                // to the climber; it gets up to 1200 frames.
                bag = PhotonNetwork.Instantiate("0_Items/LuggageSmall", scout.Center + Vector3.down, Quaternion.identity);
                Assert.True(Host.RunFramesUntil(() => Progress("oxygenjunkie") > bubbles, 1200), "no bubble taken");
            }
            finally
            {
                TfaWeather.Stop("testmod");
                FinalAscentApocalypse.Choose(false);
                // The frames after stopping let the water clear before the bag is destroyed.
                Host.RunFrames(2);
                if (bag != null) Object.Destroy(bag);
            }
        }

        // With impostor owned, the looks it unlocks are in the scene's customization lists.
        [Fact]
        public void ImpostorUnlocksTheEvilGrinAndTheSmileMask()
        {
            // Earned before the scene loads, so the scene's Customization is set up with the badge
            // already owned.
            FinalAscentBadges.Earn("impostor");
            Host.LoadScene("Airport");
            var looks = Customization.Instance.TryGetUnlockedCosmetics(FinalAscentBadges.Of("impostor").Data);
            Assert.Contains(looks, one => one.type == Customization.Type.Mouth && one.name == "FA_Mouth_evilgrin");
            Assert.Contains(looks, one => one.type == Customization.Type.Accessory && one.name == "FA_Accessory_smilemask");
            // The unlocked looks must be entries of the scene's own mouths and accessories arrays,
            // not separate copies.
            Assert.Contains(looks, one => System.Array.IndexOf(Customization.Instance.mouths, one) >= 0);
            Assert.Contains(looks, one => System.Array.IndexOf(Customization.Instance.accessories, one) >= 0);
        }
    }
}
