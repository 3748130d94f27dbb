namespace TrueFinalAscent
{
    // The variants of the catalogue's biomes: the names of their objects in the scene (Names)
    // and how the windows call them in English (Labels), in the order the dice count them.
    // Properties, not fields: Catalogue reads them while the class is set up, whatever order the
    // parts of this partial class are compiled in.
    internal static partial class FinalAscentSetup
    {
        // The older names of the marking kinds: a decorative set is marked by BiomeVariant
        // components, like the whole-segment variants.
        internal static class VariantKind
        {
            internal const Kind Decorative = Kind.BiomeVariant;
        }

        // The beach of the crash site.
        private static string[] catalog_derelict_Names => new[] { "Default", "BlackSand", "BlueBeach", "JellyHell", "RedBeach", "SnakeBeach" };
        private static string[] catalog_derelict_Labels => new[] { "Default", "Black Sand", "Blue Beach", "Jelly Hell", "Red Beach", "Snake Beach" };

        private static string[] catalog_jungle_Names => new[] { "Bombs", "Ivy", "Lava", "Pillars", "SkyJungle", "Thorny" };
        private static string[] catalog_jungle_Labels => new[] { "Bombs", "Ivy", "Lava", "Pillars", "Sky Jungle", "Thorny" };

        // The forest's variants are objects inside it, not whole segments.
        private static string[] catalog_cave_Names => new[]
        {
            "- Redwoods Default Variant", "- Cave Mania Variant", "- Deep Water variant",
            "- Redwood Clearcut Variant", "- redwoods deep woods Variant"
        };
        private static string[] catalog_cave_Labels => new[] { "Default", "Cave Mania", "Deep Water", "Clearcut", "Deep Woods" };

        // No variant of these is named anywhere in the mod: the scene's own one is kept.
        private static string[] catalog_mesa_Names => new[] { "Default" };
        private static string[] catalog_mesa_Labels => new[] { "Default" };

        private static string[] catalog_caldera_Names => new[] { "Default" };
        private static string[] catalog_caldera_Labels => new[] { "Default" };
    }
}
