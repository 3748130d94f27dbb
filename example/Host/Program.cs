// The host's part, and no more: what the BepInEx loader and the game do to start the plug-in, played on the
// stand-ins of stubs/. Sets the loader's folders, registers the plug-ins the loader found, adds the mod's Plugin
// component to the loader's GameObject (Awake runs), runs frames (Start runs), loads the game's scenes in the
// game's order and runs frames in each. Everything the plug-in logs goes to the console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun.StandIn;
using UnityEngine;
using UnityEngine.StandIn;

namespace FinalAscentHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "FinalAscentHost");
            Start(root);
            foreach (string scene in new[] { "Title", "Airport", "WilIsland" })
            {
                // The game opens its room on the way to the airport; here Photon runs offline.
                if (scene == "Airport") PhotonHost.StartOffline("airport");
                Console.WriteLine($"[Host] loading scene {scene}");
                Host.LoadScene(scene);
                Host.RunFrames(30);
            }
            return 0;
        }

        /// <summary>The loader's start: folders, the plug-in registry, the manager object and the plug-in on it.</summary>
        public static TrueFinalAscent.Plugin Start(string root)
        {
            Paths.SetRoot(root);
            // The player's profile folders (the mod keeps its own files under local application data).
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "AppData")).FullName);
            Host.SetDataPath(Path.Combine(root, "Game_Data"));
            Host.SetPersistentDataPath(Path.Combine(root, "persistent"));
            // The game's physics layers (a project setting) that the mod looks up by name.
            Host.SetLayerName(20, "Terrain");
            Host.SetLayerName(21, "Map");
            // The item library is a plug-in of its own that the loader starts first (a hard dependency).
            Chainloader.PluginInfos["com.github.PEAKModding.PEAKLib.Items"] = new PluginInfo
            {
                Metadata = new BepInPlugin("com.github.PEAKModding.PEAKLib.Items", "PEAKLib.Items", "1.0.0"),
                Location = typeof(PEAKLib.Items.ItemContent).Assembly.Location,
            };
            PluginInfo info = PluginInfo.For(typeof(TrueFinalAscent.Plugin));
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var plugin = manager.AddComponent<TrueFinalAscent.Plugin>();
            // The game starts Steam with its first scene.
            new GameObject("SteamManager").AddComponent<SteamManager>();
            // The game names the player in Photon after the Steam user.
            Photon.Pun.PhotonNetwork.NickName = Steamworks.SteamFriends.GetPersonaName();
            Host.RunFrames(3);
            return plugin;
        }
    }
}
