using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class OnlineJobTests
    {
        public OnlineJobTests(PluginFixture start)
        {
        }

        // Job 71: the main menu asks once; the answer goes into the selection file and is read back from it.
        [Fact]
        public void MainMenuAsksOnceAndTheAnswerIsKept()
        {
            bool? online = FinalAscentScoreboard.Online, joined = FinalAscentScoreboard.Joined;
            FinalAscentScoreboard.RestoreOnline("");
            FinalAscentScoreboard.Restore("");
            var title = new GameObject("MainMenu");
            try
            {
                title.AddComponent<MainMenu>();
                Host.RunFrames(1);
                var window = Object.FindObjectOfType<FinalAscentOnlineMenu>();
                Assert.True(window.isOpen);

                var boxes = Traverse.Create(Object.FindObjectOfType<FinalAscentOnlineWindow>());
                boxes.Field("_online").GetValue<Toggle>().isOn = true;
                boxes.Field("_board").GetValue<Toggle>().isOn = false;
                window.GetComponentsInChildren<Button>(true)
                    .Single(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == FinalAscentText.Get("online.save"))
                    .onClick.Invoke();
                Assert.False(window.isOpen);

                FinalAscentScoreboard.RestoreOnline("");
                FinalAscentSetupMemory.Load();
                Assert.True(FinalAscentScoreboard.Online);
                Assert.False(FinalAscentScoreboard.Joined);

                Object.Destroy(title);
                title = new GameObject("MainMenu");
                title.AddComponent<MainMenu>();
                Host.RunFrames(1);
                Assert.False(window.isOpen);
            }
            finally
            {
                Object.Destroy(title);
                FinalAscentScoreboard.RestoreOnline(online == null ? "" : online.Value ? "1" : "0");
                FinalAscentScoreboard.Restore(joined == null ? "" : joined.Value ? "1" : "0");
            }
        }
    }
}
