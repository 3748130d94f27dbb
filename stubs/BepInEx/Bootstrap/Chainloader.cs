// Stand-in of BepInEx.Bootstrap.Chainloader (BepInEx 5, assembly BepInEx), written from the mod's callers in src/.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID; the host fills it with the plug-ins it loads.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
