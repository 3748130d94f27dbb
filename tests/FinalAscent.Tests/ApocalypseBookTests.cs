/*
 * Checks the odds and pacing of the Apocalypse weather cycle under the starter's choices. Start
 * writes Apocalypse, level and chaos into an offline room through the boarding pass. Rolls draws
 * 6000 cycle rolls to measure each cluster's share and the weathers seen, and Stop puts the static
 * choices back. FirstCalm starts a real run from the airport with one-second frames and reads the
 * first rest's length from the room's properties. Every test resets in a finally block, because
 * these choices are static and shared across the collection.
 */
using System.Linq;
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    /// <summary>
    /// In the "plugin" xunit collection these tests never run in parallel with the other classes
    /// that change the same static plugin state.
    /// </summary>
    [Collection("plugin")]
    public class ApocalypseBookTests
    {
        /// <summary>
        /// Taking the PluginFixture makes xunit build the shared fixture before the tests run;
        /// nothing is kept from it.
        /// </summary>
        public ApocalypseBookTests(PluginFixture start)
        {
        }

        // The starter's choices, written to the room by the boarding pass's StartGame.
        private static void Start(int level, bool chaos)
        {
            // The room has to exist before StartGame, which writes the choices set below into its
            // properties.
            PhotonHost.StartOffline("airport");
            FinalAscentApocalypse.Choose(true);
            FinalAscentApoLevel.Chosen = (ApoLevel)level;
            FinalAscentSpecialModes.SetChaos(chaos);
            var pass = new GameObject("BoardingPass").AddComponent<BoardingPass>();
            pass.StartGame();
            Object.Destroy(pass.gameObject);
        }

        /// <summary>
        /// Returns the Apocalypse choice, level and chaos to their defaults so the next test starts
        /// from a plain run.
        /// </summary>
        private static void Stop()
        {
            FinalAscentSpecialModes.SetChaos(false);
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            FinalAscentApocalypse.Choose(false);
        }

        // 6000 rolls of the cycle with a fixed seed: the share of each cluster in percent, and the weathers rolled.
        private static (float[] shares, string[] keys) Rolls(Place place)
        {
            // A fixed seed makes the 6000 rolls the same on every run, so a share near the edge of
            // its range can't pass one time and fail the next.
            var dice = new System.Random(1234);
            var counts = new int[3];
            var keys = new System.Collections.Generic.HashSet<string>();
            for (int i = 0; i < 6000; i++)
            {
                // The lambda hands the cycle draws from the seeded dice in place of its own
                // randomness.
                WeatherRoll roll = FinalAscentWeatherCycle.Roll(place, true, (a, b) => dice.Next(a, b));
                // Used is cast straight to an index into three slots, so a cluster past the third
                // would throw here.
                counts[(int)roll.Used]++;
                keys.Add(roll.Entry.Key);
            }
            // Each count times 100/6000 gives a percent; for example, 3600 rolls of cluster 0 give
            // 60.
            return (counts.Select(c => c * 100f / 6000f).ToArray(), keys.ToArray());
        }

        [Fact]
        public void ClustersComeSixtyThirtyTenAtNormalAndImpossible()
        {
            try
            {
                foreach (ApoLevel level in new[] { ApoLevel.Normal, ApoLevel.Impossible })
                {
                    Start((int)level, false);
                    float[] shares = Rolls(Place.Shore).shares;
                    // Two points either side of 60, 30 and 10, where one point is 60 of the 6000
                    // rolls.
                    Assert.InRange(shares[0], 58f, 62f);
                    Assert.InRange(shares[1], 28f, 32f);
                    Assert.InRange(shares[2], 8f, 12f);
                }
            }
            finally { Stop(); }
        }

        [Fact]
        public void ChaosEvensTheClustersAndLetsEveryWeatherIntoTheNadir()
        {
            try
            {
                // Without chaos the Nadir never rolls "watch"; this is the baseline that the check
                // after chaos flips.
                Start((int)ApoLevel.Normal, false);
                Assert.DoesNotContain("watch", Rolls(Place.Nadir).keys);

                Start((int)ApoLevel.Normal, true);
                float[] shares = Rolls(Place.Shore).shares;
                foreach (float share in shares)
                    Assert.InRange(share, 100f / 3f - 2f, 100f / 3f + 2f);
                Assert.Contains("watch", Rolls(Place.Nadir).keys);
            }
            finally { Stop(); }
        }

        // An Apocalypse run started at the airport's pass with or without Rapidfire: the room's flag, and the
        // cycle's calm after its first weather (seconds from the weather's end to the next roll).
        private static (object flag, double calm) FirstCalm(bool rapidfire)
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            FinalAscentApocalypse.Choose(true);
            FinalAscentApoLevel.Chosen = ApoLevel.Normal;
            FinalAscentSpecialModes.SetRapidfire(rapidfire);
            BoardingPass pass = Object.FindFirstObjectByType<BoardingPass>(FindObjectsInactive.Include);
            pass.Open();
            pass.StartGame();
            // Read right after StartGame, before loading ends, so the flag shows the choice
            // reached the room at the pass.
            object flag = PhotonNetwork.CurrentRoom.CustomProperties[FinalAscentRapidfire.RoomKey];
            Assert.True(Host.RunFramesUntil(() => !LoadingScreenHandler.loading, 10));
            GameObject body = Character.localCharacter.gameObject;
            float frame = Host.FrameDelta;
            // With one-second frames, the 400-frame waits below cover up to 400 s of cycle time.
            Host.FrameDelta = 1f;
            try
            {
                var room = PhotonNetwork.CurrentRoom.CustomProperties;
                // Waiting for Running first makes sure the Rest caught next is the one after the
                // first weather.
                Assert.True(Host.RunFramesUntil(() => room[FinalAscentWeatherCycle.PhaseKey] is int p && p == (int)FinalAscentWeatherCycle.Phase.Running, 400));
                Assert.True(Host.RunFramesUntil(() => room[FinalAscentWeatherCycle.PhaseKey] is int p && p == (int)FinalAscentWeatherCycle.Phase.Rest, 400));
                // UntilKey holds the time of the next roll on the same clock as Now(), so the
                // difference is the calm still to go.
                return (flag, (double)room[FinalAscentWeatherCycle.UntilKey] - FinalAscentWeatherCycle.Now());
            }
            finally
            {
                Host.FrameDelta = frame;
                Object.Destroy(body);
                Host.LoadScene("Airport");
                // Two frames let the reloaded airport settle before the next test.
                Host.RunFrames(2);
            }
        }

        [Fact]
        public void RapidfireChosenBeforeThePassHalvesTheCalm()
        {
            try
            {
                var without = FirstCalm(false);
                var with = FirstCalm(true);
                Assert.Equal(false, without.flag);
                Assert.Equal(true, with.flag);
                // Normal's calm is 50-100 s; halved, 25-50 s.
                Assert.InRange(without.calm, 50.0 - 0.1, 100.0);
                Assert.InRange(with.calm, 25.0 - 0.1, 50.0);
            }
            finally
            {
                // Stop leaves Rapidfire alone, so it is cleared here.
                FinalAscentSpecialModes.SetRapidfire(false);
                Stop();
            }
        }
    }
}
