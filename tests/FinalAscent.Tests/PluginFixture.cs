using System;
using System.IO;
using BepInEx;
using Xunit;

namespace FinalAscent.Tests
{
    /// <summary>Starts the plug-in once, the way example/Host does, in a fresh folder of its own.</summary>
    public sealed class PluginFixture
    {
        public string Root { get; }
        public TrueFinalAscent.Plugin Plugin { get; }

        public PluginFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "FinalAscentTests-" + Guid.NewGuid().ToString("N"));
            Plugin = FinalAscentHost.Program.Start(Root);
            StartLog = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            StartConfig = File.ReadAllText(ConfigFile);
            // The tests' builds bake no light (a CPU bake takes minutes here); the bake's own test turns it on.
            TrueFinalAscent.Plugin.Lighting.Value = TrueFinalAscent.Plugin.LightNone;
            // The player answered the title's online question (offline) in an earlier session, so no title asks it.
            TrueFinalAscent.FinalAscentScoreboard.RestoreOnline("0");
        }

        /// <summary>What the plug-in logged from its Awake through its Start.</summary>
        public string StartLog { get; }

        /// <summary>The config file as the plug-in's start wrote it.</summary>
        public string StartConfig { get; }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, "com.DortaTra.peak.truefinalascent.cfg");
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
