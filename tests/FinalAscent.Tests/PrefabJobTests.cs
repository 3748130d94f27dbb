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

        // A summoned supply drop finds ground 40-60 m from the climber (the Alpine's flat square he stands on), and a
        // luggage crate from the game's prefabs falls from 250-300 m above it. Where the fall stops (set here, as
        // nothing simulates), the crate is laid on the ground, sunk 3 cm.
        [Fact]
        public void SupplyDropLandsACrateOnTheGroundUnderTheClimber()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            Vector3 snow = Object.FindObjectOfType<MapHandler>().segments[2].segmentParent.transform.position;
            GameObject body = PhotonNetwork.Instantiate("Character", snow, Quaternion.identity);
            FinalAscentSupplyCrate crate = null;
            try
            {
                FinalAscentSupplyDrop.Summon();
                Assert.True(Host.RunFramesUntil(() => (crate = Object.FindObjectOfType<FinalAscentSupplyCrate>()) != null, 900), "no crate fell");
                Vector3 sky = crate.transform.position - snow;
                Assert.InRange(new Vector2(sky.x, sky.z).magnitude, 39f, 61f);
                Assert.InRange(sky.y, 250f, 300f);
                Assert.NotNull(crate.GetComponent<Luggage>());

                crate.transform.position = snow + new Vector3(sky.x, 0.8f, sky.z);
                crate.transform.rotation = Quaternion.identity;
                Rigidbody rig = crate.GetComponent<Rigidbody>();
                rig.linearVelocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
                Assert.True(Host.RunFramesUntil(() => crate.Rested, 120), "the crate never came to rest");
                Assert.True(FinalAscentSupplyDrop.Waiting(crate.GetComponent<PhotonView>().ViewID, out Pose pose));
                Assert.Equal(snow.y + 0.5f - 0.03f, pose.position.y, 3);
                Assert.Equal(snow.x + sky.x, pose.position.x, 3);
            }
            finally
            {
                if (crate != null) Object.Destroy(crate.gameObject);
                Object.Destroy(body);
                Host.LoadScene("Airport");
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
                body = PhotonNetwork.Instantiate("Character", Vector3.zero, Quaternion.identity);
                Character scout = body.GetComponent<Character>();
                float head = scout.refs.head.transform.position.y - scout.transform.position.y;
                Assert.True(Host.RunFramesUntil(() => FinalAscentSizeBody.FactorOf(scout) == FinalAscentSizeBody.Small, 300), "the climber did not shrink");
                Assert.Equal(0.3f, scout.transform.localScale.y, 4);
                Assert.Equal(head * 0.3f, scout.refs.head.transform.position.y - scout.transform.position.y, 3);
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
