using Photon.Pun.StandIn;
using TrueFinalAscent;
using TrueFinalAscent.Api;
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
            TfaWeather.Changed += change => seen = change;

            Assert.Equal(TfaWeatherResult.BadOwner, TfaWeather.Start("Bad Owner!", "rain"));
            Assert.Equal(TfaWeatherResult.UnknownWeather, TfaWeather.Start("testmod", "no-such-weather"));

            TfaWeatherResult started = TfaWeather.Start("testmod", "rain");
            Host.RunFrames(5);
            Assert.Equal(TfaWeatherResult.Started, started);
            Assert.True(TfaWeather.IsRunning("rain"));
            Assert.Equal("testmod", TfaWeather.ModOwner);
            Assert.NotNull(seen);
            Assert.Equal("rain", seen.To);

            Assert.Equal(TfaWeatherResult.Stopped, TfaWeather.Stop("testmod"));
            Host.RunFrames(5);
            Assert.False(TfaWeather.IsRunning("rain"));
            Assert.Equal("", TfaWeather.ModWeather);
        }
    }
}
