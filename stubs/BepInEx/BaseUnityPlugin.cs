// Stand-in of BepInEx's BaseUnityPlugin and PluginInfo (BepInEx 5, assembly BepInEx), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];

        public string Location { get; set; }

        public BaseUnityPlugin Instance { get; set; }

        public string TypeName { get; set; }

        /// <summary>Stand-in only: the PluginInfo the loader builds for a plug-in type from its attributes.</summary>
        public static PluginInfo For(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + pluginType.FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
                Location = pluginType.Assembly.Location,
                TypeName = pluginType.FullName,
            };
        }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    /// <summary>Base of every plug-in: Info from its BepInPlugin attribute (or the loader's entry for its GUID),
    /// Logger named after the plug-in, Config in &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader sets up its HarmonyX before the first plug-in starts.
        static BaseUnityPlugin()
        {
            HarmonyLib.HarmonyXClassRule.Install();
        }

        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Can't create an instance of " + type.FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            }
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo pluginInfo))
            {
                Info = pluginInfo;
                Info.Instance = this;
            }
            else
            {
                Info = PluginInfo.For(type);
                Info.Instance = this;
            }
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
