using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace TrueFinalAscent
{
    /// <summary>
    /// When a terrain-randomising mod is installed, it would reshuffle the mountain the mod builds; so
    /// while Final Ascent runs, that mod's plug-in is switched off (its behaviour disabled) before the map
    /// is initialised. Without such a mod nothing happens.
    /// </summary>
    internal static class FinalAscentTerrainRandomiser
    {
        private const string Tag = "[FinalAscent]";

        /// <summary>Name parts that mark a terrain randomiser, in its GUID or name.</summary>
        private static readonly string[] Marks = { "TerrainRandomiser", "TerrainRandomizer", "TerrainRandom" };

        private static bool _told;

        /// <summary>Switches every installed terrain randomiser's plug-in off; logs once what was found.</summary>
        internal static void StepAside()
        {
            var off = new List<string>();
            foreach (KeyValuePair<string, BepInEx.PluginInfo> pair in Chainloader.PluginInfos)
            {
                BepInEx.PluginInfo info = pair.Value;
                if (info == null || info.Instance == null || !Marked(pair.Key, info)) continue;
                if (info.Instance.enabled) info.Instance.enabled = false;
                off.Add(pair.Key);
            }
            if (_told) return;
            _told = true;
            Plugin.Log.LogInfo(off.Count > 0
                ? Tag + " Terrain randomiser(s) stepped aside for Final Ascent: " + string.Join(", ", off) + "."
                : Tag + " No terrain randomiser installed - nothing to set aside.");
        }

        private static bool Marked(string guid, BepInEx.PluginInfo info)
        {
            string name = info.Metadata != null ? info.Metadata.Name : null;
            foreach (string mark in Marks)
            {
                if ((guid ?? "").IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if ((name ?? "").IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }
    }
}
