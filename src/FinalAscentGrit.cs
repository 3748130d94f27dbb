using UnityEngine;

namespace TrueFinalAscent
{
    // The one material every small grain of the mod is drawn with: sand, pollen, crumbs, mounds.
    // Made once from the first particle shader the game has; Skin names the shader it took.
    internal static class FinalAscentGrit
    {
        private static readonly string[] Shaders =
        {
            "Universal Render Pipeline/Particles/Simple Lit",
            "Universal Render Pipeline/Particles/Unlit",
            "Universal Render Pipeline/Unlit",
        };
        private static Material _cloth;

        /// <summary>The shader the grains are drawn with, "none" before or without one.</summary>
        internal static string Skin { get; private set; } = "none";

        /// <summary>The shared grain material; a fresh one when the last was destroyed.</summary>
        internal static Material Cloth()
        {
            if (_cloth != null) return _cloth;
            foreach (string name in Shaders)
            {
                Shader shader = Shader.Find(name);
                if (shader == null) continue;
                _cloth = new Material(shader) { name = "FA_Grit", hideFlags = HideFlags.HideAndDontSave };
                // The grains take their colour from the particles.
                _cloth.SetColor("_BaseColor", Color.white);
                _cloth.mainTexture = FinalAscentAvalancheLook.NoiseSlice();
                Skin = name;
                return _cloth;
            }
            Skin = "none";
            return null;
        }
    }
}
