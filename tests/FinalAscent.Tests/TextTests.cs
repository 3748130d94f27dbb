/*
 * Checks the text table and tooltips. The first test reads the English file and shows that an
 * unknown key comes back as itself. It then appends a new value for a key and pushes the file time
 * forward, so Changed reports the edit and Load reads it back. The second test attaches a tip to a
 * bare heading, lets it fade in, then turns tooltips off and shows the box stays at zero alpha
 * even when hovered again.
 */
using System.IO;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class TextTests
    {
        public TextTests(PluginFixture start)
        {
        }

        [Fact]
        public void TableComesFromItsFileAndAnEditIsReadBack()
        {
            string own = FinalAscentText.FileOf("en");
            Assert.True(File.Exists(own));
            Assert.Equal("APOCALYPSE", FinalAscentText.Get("apo.config.title"));
            Assert.Equal("no.such.key", FinalAscentText.Get("no.such.key"));

            // The appended line for the same key wins once the file is loaded again, as the last
            // assert shows.
            File.AppendAllText(own, "\napo.config.title = THE END\n");
            // The time is set a minute ahead so Changed sees a newer file even if the append falls
            // in the same clock tick as the last load.
            File.SetLastWriteTimeUtc(own, System.DateTime.UtcNow.AddMinutes(1));
            Assert.True(FinalAscentText.Changed());
            FinalAscentText.Load();
            Assert.Equal("THE END", FinalAscentText.Get("apo.config.title"));
        }

        [Fact]
        public void TooltipShowsItsLineUnlessTooltipsAreOff()
        {
            var heading = new GameObject("Weather heading", typeof(RectTransform));
            FinalAscentTip tip = FinalAscentTip.Attach(heading, "tip.apo.weather");
            try
            {
                tip.OnPointerEnter(null);
                // 40 frames give the tip time to appear and fade up to full alpha.
                Host.RunFrames(40);
                var box = GameObject.Find("FA_TipCanvas");
                Assert.NotNull(box);
                Assert.Equal(FinalAscentText.Tip("tip.apo.weather"), box.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                Assert.NotEqual("", box.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
                // Compared to two decimal places, since the fade ends on a float.
                Assert.Equal(1f, box.GetComponentInChildren<CanvasGroup>().alpha, 2);

                Plugin.TooltipsOff.Value = true;
                Host.RunFrames(2);
                // Two frames after the setting flips, the shown box is already hidden.
                Assert.Equal(0f, box.GetComponentInChildren<CanvasGroup>().alpha);
                tip.OnPointerEnter(null);
                Host.RunFrames(40);
                Assert.Equal(0f, box.GetComponentInChildren<CanvasGroup>().alpha);
            }
            finally
            {
                Plugin.TooltipsOff.Value = false;
                Object.Destroy(heading);
            }
        }
    }
}
