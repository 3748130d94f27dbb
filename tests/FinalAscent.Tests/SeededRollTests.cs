using System.Linq;
using TrueFinalAscent;
using Xunit;

namespace FinalAscent.Tests
{
    // Every client builds the same mountain from the same seed: the rolls and the noise must repeat and stay in range.
    public class SeededRollTests
    {
        [Fact]
        public void SameSeedGivesSameRollsInRange()
        {
            float[] first = Enumerable.Range(0, 2000).Select(i => FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(4242u, 7u, (uint)i), i)).ToArray();
            float[] again = Enumerable.Range(0, 2000).Select(i => FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(4242u, 7u, (uint)i), i)).ToArray();
            Assert.Equal(first, again);
            Assert.All(first, r => Assert.InRange(r, 0f, 0.99999994f));
            // Every tenth of the range is hit, so (int)(roll * count) reaches every index.
            Assert.Equal(10, first.Select(r => (int)(r * 10)).Distinct().Count());
            // Another seed gives another sequence; the order of Mix's parts matters.
            Assert.NotEqual(first, Enumerable.Range(0, 2000).Select(i => FinalAscentSummitScree.Roll(FinalAscentSummitScree.Mix(4243u, 7u, (uint)i), i)).ToArray());
            Assert.NotEqual(FinalAscentSummitScree.Mix(1u, 2u, 3u), FinalAscentSummitScree.Mix(2u, 1u, 3u));
        }

        [Fact]
        public void NoiseStaysInRangeAndGridTextRoundTrips()
        {
            for (int i = 0; i < 500; i++)
            {
                float n = FinalAscentSummitScree.Noise(i * 0.37f - 50f, i * 0.11f, 99u);
                Assert.InRange(n, 0f, 1f);
                Assert.Equal(n, FinalAscentSummitScree.Noise(i * 0.37f - 50f, i * 0.11f, 99u));
            }
            float[,] grid = FinalAscentSummitScree.Empty(3, 2);
            grid[1, 1] = 10.5f;
            grid[2, 0] = -3.0625f;
            var text = new System.Text.StringBuilder();
            FinalAscentSummitScree.Write(text, grid, 4f);
            float[,] back = FinalAscentSummitScree.Read(text.ToString(), 3, 2, 4f);
            Assert.Equal(10.5f, back[1, 1]);
            Assert.Equal(-3.0625f, back[2, 0]);
        }
    }
}
