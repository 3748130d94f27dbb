// Stand-in of BepInEx.Paths (BepInEx 5, assembly BepInEx), written from the mod's callers in src/.
// The folders point into one root that the host sets with the stand-in-only Paths.SetRoot.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            Assign(Directory.GetCurrentDirectory());
        }

        public static string GameRootPath { get; private set; }

        public static string BepInExRootPath { get; private set; }

        public static string ConfigPath { get; private set; }

        public static string PluginPath { get; private set; }

        /// <summary>Stand-in only: true once the host has called SetRoot.</summary>
        public static bool RootSet { get; private set; }

        /// <summary>Stand-in only: points every folder under <paramref name="folder"/> (the game's root) the way a
        /// BepInEx install lays them out, and creates them: BepInEx/, BepInEx/config, BepInEx/plugins</summary>
        public static void SetRoot(string folder)
        {
            Assign(Path.GetFullPath(folder));
            Directory.CreateDirectory(GameRootPath);
            Directory.CreateDirectory(BepInExRootPath);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            RootSet = true;
        }

        private static void Assign(string root)
        {
            GameRootPath = root;
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
