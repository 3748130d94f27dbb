using System.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class SetupWindowTests
    {
        public SetupWindowTests(PluginFixture start)
        {
        }

        private static BoardingPass Airport()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            var pass = new GameObject("BoardingPass", typeof(RectTransform)).AddComponent<BoardingPass>();
            pass.ascentTitle = new GameObject("Title", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            var kiosk = new GameObject("Kiosk");
            kiosk.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID(0);
            pass.kiosk = kiosk.AddComponent<AirportCheckInKiosk>();
            return pass;
        }

        private static Button Push(string caption) =>
            Object.FindObjectsOfType<Button>().First(b => b.gameObject.activeInHierarchy
                && b.GetComponentInChildren<TMP_Text>(true)?.text == FinalAscentText.Get(caption));

        [Fact]
        public void StartOnFinalAscentOpensTheWindowAndItsStartLoadsTheMarkedRun()
        {
            var pass = Airport();
            Plugin.StartOnFinalAscent.Value = true;
            pass.Open();
            Plugin.StartOnFinalAscent.Value = false;
            pass.StartGame();
            Assert.True(FinalAscentSetupWindow.IsOpen);
            Ascents.currentAscent = pass.ascentIndex;
            Push("tab.setup").onClick.Invoke();
            Push("button.start").onClick.Invoke();
            Assert.Equal("WilIsland", pass.kiosk.loadedScene);
        }
    
        [Fact]
        public void BuilderPasteKeepsVariantsAndStartLoadsABuilderRun()
        {
            var pass = Airport();
            pass.ascentIndex = TrueFinalAscent.FinalAscent.AscentMarker + 1;
            HarmonyLib.AccessTools.Method(typeof(BoardingPass), "UpdateAscent").Invoke(pass, null);
            Assert.Equal(FinalAscentText.Get("builder.mode.title"), pass.ascentTitle.text);
            pass.StartGame();
            GUIUtility.systemCopyBuffer = "S3,T2,R4,A";
            Push("chain.paste").onClick.Invoke();
            Assert.Equal("S3,T2,R4,A", FinalAscentChain.Format(FinalAscentSetup.Chain));
            Ascents.currentAscent = pass.ascentIndex;
            Push("button.start").onClick.Invoke();
            Assert.Equal("WilIsland", pass.kiosk.loadedScene);
            Assert.Equal("S3,T2,R4,A", FinalAscentChain.Format(FinalAscentChain.Run));
        }
    }
}
