using System;
using System.IO;
using BepInEx;
using UnityEngine.InputSystem;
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

    /// <summary>The keys walk the local climber, who faces +z as he spawns: W and S along z, D and A along x.</summary>
    internal static class Walking
    {
        /// <summary>Holds, frame by frame, the keys that walk the climber over the spot, until done holds; true when it does.</summary>
        internal static bool WalkUntil(Character scout, Func<UnityEngine.Vector3> spot, Func<bool> done, int frames)
        {
            try
            {
                return UnityEngine.StandIn.Host.RunFramesUntil(() =>
                {
                    UnityEngine.Vector3 to = spot() - scout.Center;
                    Hold(Key.W, to.z > 0.2f);
                    Hold(Key.S, to.z < -0.2f);
                    Hold(Key.D, to.x > 0.2f);
                    Hold(Key.A, to.x < -0.2f);
                    return done();
                }, frames);
            }
            finally
            {
                Array.ForEach(new[] { Key.W, Key.S, Key.D, Key.A }, key => Hold(key, false));
            }
        }

        private static void Hold(Key key, bool down)
        {
            if (down) UnityEngine.StandIn.Host.HoldKey(key);
            else UnityEngine.StandIn.Host.ReleaseKey(key);
        }
    }

    [CollectionDefinition("plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
