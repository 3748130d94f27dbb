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
            // The player answered the title's online question (offline) in an earlier session, so no title asks it.
            TrueFinalAscent.FinalAscentScoreboard.RestoreOnline("0");
        }

        /// <summary>What the plug-in logged from its Awake through its Start.</summary>
        public string StartLog { get; }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, "com.DortaTra.peak.truefinalascent.cfg");
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
