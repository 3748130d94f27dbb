/*
 * Checks what the plugin's start left behind, using the text and objects the shared fixture
 * captured. Every section header and key must appear in the written config, the start log must
 * carry the load line and no failure, and each helper component must sit on the plugin's own game
 * object. Plugin.Instance must also be the fixture's plugin.
 */
using System.IO;
using System.Linq;
using TrueFinalAscent;
using Xunit;

namespace FinalAscent.Tests
{
    [Collection("plugin")]
    public class PluginStartTests
    {
        private readonly PluginFixture _start;

        public PluginStartTests(PluginFixture start) => _start = start;

        [Fact]
        public void AwakeBindsEveryKeyAndEveryStepCompletes()
        {
            // Contains is a substring check, so "Diagnose =" only proves the key exists, while
            // entries such as "Lighting = Auto" also pin the default value.
            string config = _start.StartConfig;
            foreach (string key in new[] { "[Final Ascent]", "Diagnose =", "Lighting = Auto", "Generate Lava Falls in Kiln = true",
                "[Daily Map]", "Leaderboard Server =", "Show Run Timer = true", "Run Timer Key = F8",
                "[Extras]", "Network Patience = true", "Kick Hotkey = true", "Kick Key = F", "Energy Drink Combo = true",
                "Cure-All Burst = true", "Du bist gut genug = true", "Boarding Pass Starts On Final Ascent = false",
                "[Interface]", "Disable Tooltips = false", "Dark Mode = false" })
            {
                Assert.Contains(key, config);
            }

            string log = _start.StartLog;
            Assert.Contains("loaded (v3.0.4)", log);
            // Any "failed" or "did not apply" anywhere in the start log fails the test, whichever
            // step wrote it.
            Assert.DoesNotContain("failed", log);
            Assert.DoesNotContain("did not apply", log);

            var manager = _start.Plugin.gameObject;
            Assert.NotNull(manager.GetComponent<KickHotkey>());
            Assert.NotNull(manager.GetComponent<EnergyDrinkComboEffect>());
            Assert.NotNull(manager.GetComponent<FinalAscentFogWatchdog>());
            Assert.NotNull(manager.GetComponent<FinalAscentKilnInteriorDriver>());
            Assert.NotNull(manager.GetComponent<FinalAscentNetPatience>());
            Assert.Same(_start.Plugin, Plugin.Instance);
        }
    }
}
