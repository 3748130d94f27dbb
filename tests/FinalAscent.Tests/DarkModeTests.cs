/*
 * Opens the airport's boarding pass and puts a white test panel under it. It then invokes the
 * private UpdateAscent twice and clicks the switch on and off. After two frames each time it
 * checks Plugin.DarkMode and the panel's colour. The finally block turns Dark Mode off and closes
 * the pass, since the setting is shared.
 */
using HarmonyLib;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class DarkModeTests
    {
        public DarkModeTests(PluginFixture start)
        {
        }

        // The boarding pass gets the moon/sun switch (BoardingPass.UpdateAscent's postfix); a click flips Dark Mode
        // and the pass's grey panels turn dark, keeping their hue; a second click brings them back.
        [Fact]
        public void SwitchOnTheBoardingPassFlipsDarkModeAndThePanelsFollow()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            GameObject window = pass.gameObject;
            pass.Open();
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(window.transform, false);
            Image fill = panel.GetComponent<Image>();
            fill.color = Color.white;
            try
            {
                AccessTools.Method(typeof(BoardingPass), "UpdateAscent").Invoke(pass, null);
                // A second call must not add a second switch: the single button, inactive ones
                // included, is the switch.
                AccessTools.Method(typeof(BoardingPass), "UpdateAscent").Invoke(pass, null);
                Button toggle = window.transform.Find("FA_ThemeSwitch").GetComponent<Button>();
                Assert.Single(window.GetComponentsInChildren<Button>(true));
                Host.RunFrames(2);
                // Before any click the panel keeps its white.
                Assert.Equal(Color.white, fill.color);

                toggle.onClick.Invoke();
                Host.RunFrames(2);
                Assert.True(Plugin.DarkMode.Value);
                // White goes to 0.10 in red and blue alike; equal channels keep the hue.
                Assert.Equal(0.10f, fill.color.r, 3);
                Assert.Equal(0.10f, fill.color.b, 3);

                toggle.onClick.Invoke();
                Host.RunFrames(2);
                Assert.False(Plugin.DarkMode.Value);
                // The second click returns the exact white, not an approximate one.
                Assert.Equal(Color.white, fill.color);
            }
            finally
            {
                Plugin.DarkMode.Value = false;
                Object.Destroy(panel);
                pass.Close();
            }
        }
    }
}
