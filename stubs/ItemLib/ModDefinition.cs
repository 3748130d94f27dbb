// Stand-in of PEAKLib.Core's ModDefinition (the item library mod, PEAKLib), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using BepInEx;

namespace PEAKLib.Core
{
    /// <summary>One definition per plug-in (by GUID), holding the content registered under it.</summary>
    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> Definitions = new Dictionary<string, ModDefinition>();

        private ModDefinition(string id, string name, Version version)
        {
            Id = id;
            Name = name;
            Version = version;
        }

        public string Id { get; }

        public string Name { get; }

        public Version Version { get; }

        /// <summary>The content registered under this definition, in order.</summary>
        public List<object> Content { get; } = new List<object>();

        public static ModDefinition GetOrCreate(BepInPlugin metadata)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }
            lock (Definitions)
            {
                if (!Definitions.TryGetValue(metadata.GUID, out ModDefinition definition))
                {
                    definition = new ModDefinition(metadata.GUID, metadata.Name, metadata.Version);
                    Definitions[metadata.GUID] = definition;
                }
                return definition;
            }
        }

        public override string ToString() => $"{Name} ({Id})";
    }
}
