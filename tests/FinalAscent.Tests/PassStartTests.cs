using TrueFinalAscent;
using UnityEngine;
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
            var pass = new GameObject("BoardingPass").AddComponent<BoardingPass>();
            try
            {
                pass.ascentIndex = 2;
                pass.Open();
                Assert.Equal(2, pass.ascentIndex);
                pass.Close();

                Plugin.StartOnFinalAscent.Value = true;
                pass.Open();
                Assert.Equal(TrueFinalAscent.FinalAscent.AscentMarker, pass.ascentIndex);
            }
            finally
            {
                Plugin.StartOnFinalAscent.Value = false;
                Object.Destroy(pass.gameObject);
            }
        }
    }
}
