using Photon.Pun;
using Photon.Pun.StandIn;
using HarmonyLib;
using Leaderboard;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class PrefabJobTests
    {
        public PrefabJobTests(PluginFixture start)
        {
        }

        // Job 41: a summoned crate falls 250-300 m onto the ground 40-60 m from the climber, is laid on it sunk 3 cm,
        // and opened spills its loot, an item at each of its spots, onto the ground.
        [Fact]
        public void SupplyCrateLandsBesideTheClimberAndSpillsItsItems()
        {
            Character scout = ContactJobTests.Climber();
            GameObject crate = null;
            try
            {
                FinalAscentSupplyDrop.Summon();
                Assert.True(Host.RunFramesUntil(() => (crate = Object.FindObjectOfType<FinalAscentSupplyCrate>()?.gameObject) != null, 900), "no crate fell");
                Vector3 sky = crate.transform.position;
                Assert.InRange(new Vector2(sky.x - scout.Center.x, sky.z - scout.Center.z).magnitude, 39f, 61f);
                Assert.InRange(sky.y - ContactJobTests.Alpine.y, 250f, 300f);
                Assert.True(Host.RunFramesUntil(() => FinalAscentSupplyDrop.Waiting(crate.GetComponent<PhotonView>().ViewID, out _), 1500), "the crate never came to rest");
                FinalAscentSupplyDrop.Waiting(crate.GetComponent<PhotonView>().ViewID, out Pose pose);
                Assert.Equal(ContactJobTests.Alpine.y + 0.5f - 0.03f, pose.position.y, 2);
                Assert.Equal(sky.x, pose.position.x, 3);

                // The opening is a cast of the luggage's interact time (1 s), begun once the crate rests; by its end the
                // crate is laid flat, its spots level over its lid.
                Host.RunFrames(60);
                int before = Item.ALL_ITEMS.Count;
                crate.GetComponent<Luggage>().Interact_CastFinished(scout);
                // One spot each for the crate's pulls, give or take one.
                int spots = crate.GetComponent<Luggage>().spawnSpots.Count;
                Assert.InRange(Item.ALL_ITEMS.Count - before, spots - 1, spots);
                Host.RunFrames(60);
                Assert.All(Item.ALL_ITEMS.GetRange(before, Item.ALL_ITEMS.Count - before),
                    loot => Assert.Equal(ContactJobTests.Alpine.y, loot.GetComponent<Collider>().bounds.min.y, 2));
            }
            finally
            {
                ContactJobTests.End(scout.gameObject, crate);
            }
        }

        // Mini picked with the size buttons of the Apocalypse window (opened from the airport's boarding pass): in
        // the run on the island the climber shrinks to 0.3 of its size within the 1.2 s ease, head and all.
        [Fact]
        public void MiniSizeButtonShrinksAClimberOfTheRun()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            FinalAscentApocalypse.Choose(true);
            GameObject body = null;
            Button mini = null;
            try
            {
                FinalAscentApoWindow.Show(Object.FindObjectOfType<BoardingPass>(true));
                object window = AccessTools.Field(typeof(FinalAscentApoWindow), "_instance").GetValue(null);
                mini = (Button)AccessTools.Field(typeof(FinalAscentApoWindow), "_mini").GetValue(window);
                mini.onClick.Invoke();
                FinalAscentApoWindow.CloseWithPass();
                Host.LoadScene("WilIsland");
                body = Character.localCharacter.gameObject;
                Character scout = body.GetComponent<Character>();
                float head = scout.refs.head.transform.position.y - scout.refs.hip.transform.position.y;
                Assert.True(Host.RunFramesUntil(() => FinalAscentSizeBody.FactorOf(scout) == FinalAscentSizeBody.Small, 300), "the climber did not shrink");
                Assert.Equal(0.3f, scout.transform.localScale.y, 4);
                Assert.Equal(head * 0.3f, scout.refs.head.transform.position.y - scout.refs.hip.transform.position.y, 3);
            }
            finally
            {
                mini?.onClick.Invoke();
                FinalAscentApocalypse.Choose(false);
                FinalAscentSize.Set(FinalAscentSize.Mode.None, 0f);
                if (body != null) Object.Destroy(body);
                Host.RunFrames(2);
            }
        }

        // The host of a room that is not offline lights a Summit Fire from the pause menu: the menu's fire button
        // opens the window, its Light button asks the site (the leaderboard stand-in), and the room then carries the
        // fire with its five-letter code; a confirmed reroll changes the code and the same button douses it.
        [Fact]
        public void SummitFireLightsFromThePauseMenuInARoomThatIsNotOffline()
        {
            using RunningBoard server = BoardServer.Start(0);
            Plugin.ScoreboardUrl.Value = server.Url;
            FinalAscentScoreboard.Decide(true, true);
            PhotonHost.StartOnline("summit room");
            GameObject pause = ToolsTests.OpenPauseMenu();
            try
            {
                Assert.True(Host.RunFramesUntil(() => FinalAscentAuth.Ready && FinalAscentSummitFire.MenuShown, 600, 5), "no fire on the host's menu");
                Press("_fireKnob");
                Press("_light");
                Assert.True(Host.RunFramesUntil(() => FinalAscentSummitFire.Current() != null, 600, 5), "the fire was not lit");
                string code = FinalAscentSummitFire.Current().Code;
                Assert.Matches("^[A-Z0-9]{5}$", code);
                Assert.StartsWith(code + "|", (string)PhotonNetwork.CurrentRoom.CustomProperties["SF"]);

                Press("_reroll");
                Press("_reroll");
                Assert.True(Host.RunFramesUntil(() => FinalAscentSummitFire.Current()?.Code != code, 600, 5), "no new code");
                Assert.Matches("^[A-Z0-9]{5}$", FinalAscentSummitFire.Current().Code);
                Press("_light");
                Assert.Null(FinalAscentSummitFire.Current());
                Assert.Null(PhotonNetwork.CurrentRoom.CustomProperties["SF"]);
            }
            finally
            {
                FinalAscentSummitFire.Douse();
                pause.SetActive(false);
                PhotonHost.StartOffline("airport");
                FinalAscentScoreboard.Decide(false, false);
                Host.RunFrames(2);
            }
        }

        private static void Press(string knob)
        {
            object held = AccessTools.Field(typeof(FinalAscentSummitPanel), knob).GetValue(null);
            ((Button)AccessTools.Field(held.GetType(), "Button").GetValue(held)).onClick.Invoke();
        }
    }
}
