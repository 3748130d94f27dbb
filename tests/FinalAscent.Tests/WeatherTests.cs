/*
 * Exercises the public weather API. Start checks the owner name and then the weather name before
 * running anything, Changed reports the switch, and Stop by the same owner ends it and clears the
 * mod weather. The second test chains orders on the island, poison then rain then a harmless
 * poison, and checks that stopping the last one leaves no shroom scatter object. A few frames pass
 * after each order so it can take effect.
 */
using Photon.Pun;
using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class WeatherTests
    {
        public WeatherTests(PluginFixture start)
        {
        }

        [Fact]
        public void ModWeatherStartsThroughTheApiAndStops()
        {
            PhotonHost.StartOffline("airport");
            Host.LoadScene("Airport");
            Host.RunFrames(5);
            TfaWeatherChange seen = null;
            // The handler keeps the latest change so the asserts can read what it reported.
            TfaWeather.Changed += change => seen = change;

            // The weather name is valid here, so only the owner name causes BadOwner.
            Assert.Equal(TfaWeatherResult.BadOwner, TfaWeather.Start("Bad Owner!", "rain"));
            // A valid owner with an unknown weather name is refused as UnknownWeather.
            Assert.Equal(TfaWeatherResult.UnknownWeather, TfaWeather.Start("testmod", "no-such-weather"));

            TfaWeatherResult started = TfaWeather.Start("testmod", "rain");
            Host.RunFrames(5);
            Assert.Equal(TfaWeatherResult.Started, started);
            Assert.True(TfaWeather.IsRunning("rain"));
            // ModOwner records which mod started the running weather.
            Assert.Equal("testmod", TfaWeather.ModOwner);
            Assert.NotNull(seen);
            Assert.Equal("rain", seen.To);

            Assert.Equal(TfaWeatherResult.Stopped, TfaWeather.Stop("testmod"));
            Host.RunFrames(5);
            Assert.False(TfaWeather.IsRunning("rain"));
            // ModWeather is empty once the owner has stopped it.
            Assert.Equal("", TfaWeather.ModWeather);
        }

        // Jobs 93, 49: a Poison Fog order with Harm off, after a harmful one that gave way to the rain, plants
        // nothing at its end: the order that ends answers for itself, no shroom scatter starts.
        [Fact]
        public void HarmlessPoisonFogPlantsNothingAtItsEnd()
        {
            PhotonHost.StartOffline("island");
            Host.LoadScene("WilIsland");
            // Warn is off for every order so no warning step gets in the way.
            var quiet = new TfaWeatherParams { Warn = false };
            try
            {
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "poison", quiet));
                Host.RunFrames(5);
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "rain", quiet));
                Host.RunFrames(5);
                // Harm off makes this poison order harmless, replacing the rain.
                Assert.Equal(TfaWeatherResult.Started, TfaWeather.Start("testmod", "poison", new TfaWeatherParams { Warn = false, Harm = false }));
                Host.RunFrames(30);
                // Harmless reports the running poison order as the harmless one.
                Assert.True(FinalAscentWeatherApi.Harmless("poison"));
                TfaWeather.Stop("testmod");
                // Checked straight after Stop, with no frames in between.
                Assert.Null(GameObject.Find("FA_ShroomScatter"));
            }
            finally
            {
                // Stopped again here in case an assert failed while weather was still running.
                TfaWeather.Stop("testmod");
                Host.RunFrames(2);
                Host.LoadScene("Airport");
            }
        }
    }
}
