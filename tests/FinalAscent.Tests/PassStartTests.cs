/*
 * Checks that opening the boarding pass keeps a chosen ascent index unless the Start On Final
 * Ascent setting is on, in which case Open moves the index to the Final Ascent marker. The setting
 * is reset and the pass closed even when an assert fails.
 */
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class PassStartTests
    {
        public PassStartTests(PluginFixture start)
        {
        }

        [Fact]
        public void PassOpensOnFinalAscentOnlyWhenAsked()
        {
            Host.LoadScene("Airport");
            var pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            try
            {
                pass.ascentIndex = 2;
                pass.Open();
                Assert.Equal(2, pass.ascentIndex);
                pass.Close();

                // The setting is changed between a Close and the next Open, so the second Open is
                // the one that reads it.
                Plugin.StartOnFinalAscent.Value = true;
                pass.Open();
                Assert.Equal(TrueFinalAscent.FinalAscent.AscentMarker, pass.ascentIndex);
            }
            finally
            {
                Plugin.StartOnFinalAscent.Value = false;
                pass.Close();
            }
        }
    }
}
