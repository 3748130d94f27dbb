using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrueFinalAscent
{
    /// <summary>
    /// Swaps character materials to an alternate shader while the local character is grown, and
    /// restores them afterwards. Preload runs once and only on Direct3D 11 or 12: it opens an asset
    /// bundle beside the plugin assembly and keeps the shader with the expected name. Ready then
    /// checks once that the stock shader exists, the loaded one runs on this GPU and
    /// FinalAscentNightShaders.Same reports no difference between them. Any failure sets a
    /// permanent broken flag, after which turning the swap on does nothing. Wear records each
    /// swapped material's previous shader in a shared map, and Undress puts every recorded shader
    /// back and empties the map.
    /// </summary>
    internal static class FinalAscentGiantSkin
    {
        private const string Tag = "[FinalAscent]";
        private const string FileName = "truefinalascent.giantskin.bundle";
        private const string Original = "W/Character";
        private const string Giant = "W/Character_Giant";
        private const string NightFile = "truefinalascent.nightshaders.bundle";
        private static Shader _giant;
        private static Shader _plain;
        private static bool _searched;
        private static bool _checked;
        private static bool _broken;
        /// <summary>
        /// Maps each swapped material to the shader it had before; shared by all Wear calls until
        /// Undress.
        /// </summary>
        private static readonly Dictionary<Material, Shader> _worn = new Dictionary<Material, Shader>();

        internal static void Preload()
        {
            if (_searched)
            {
                return;
            }
            _searched = true;
            GraphicsDeviceType device = SystemInfo.graphicsDeviceType;
            // Other graphics APIs skip the bundle entirely and are marked broken below.
            if (device == GraphicsDeviceType.Direct3D11 || device == GraphicsDeviceType.Direct3D12)
            {
                // Falls back to the current directory when the assembly location has no directory
                // part.
                string path = Path.Combine(Path.GetDirectoryName(typeof(FinalAscentGiantSkin).Assembly.Location) ?? ".", FileName);
                if (!File.Exists(path))
                {
                    _broken = true;
                    Plugin.Log.LogInfo(Tag + " Giant skin: '" + FileName + "' is missing.");
                    return;
                }
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    _broken = true;
                    Plugin.Log.LogWarning(Tag + " Giant skin: '" + FileName + "' cannot be opened - " + (NightOpen() ? "the night shader bundle is already open (same template, same files)." : "probably built with a different Unity version."));
                    return;
                }
                try
                {
                    foreach (Shader one in bundle.LoadAllAssets<Shader>())
                    {
                        if (one != null && one.name == Giant)
                        {
                            _giant = one;
                        }
                    }
                    if (_giant != null)
                    {
                        // The flag keeps the shader loaded when unused assets are unloaded, since
                        // no material references it until Wear.
                        _giant.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                    }
                }
                finally
                {
                    // Unload(false) releases the bundle but keeps the assets already loaded from
                    // it, including the kept shader.
                    bundle.Unload(false);
                }
                return;
            }
            _broken = true;
            Plugin.Log.LogInfo(string.Format("{0} Giant skin: {1} has no DXBC support - a giant sees his chest.", Tag, device));
        }

        private static bool NightOpen()
        {
            foreach (AssetBundle one in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (one != null && one.name == NightFile)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Validated on first use; after that the cached result is returned, and _broken
        /// short-circuits every later call.
        /// </summary>
        private static bool Ready
        {
            get
            {
                if (_broken)
                {
                    return false;
                }
                if (_checked)
                {
                    return _giant != null;
                }
                // Preload does nothing if it already ran, but can set _broken here when this is
                // its first run.
                Preload();
                if (_broken)
                {
                    return false;
                }
                // Set before the checks, so a failed check is never retried; later calls stop at
                // _broken.
                _checked = true;
                _plain = Shader.Find(Original);
                if (_giant == null || _plain == null || !_giant.isSupported)
                {
                    _broken = true;
                    Plugin.Log.LogWarning(Tag + " Giant skin: '" + Giant + "' " + (_giant == null ? "not in the bundle" : _plain == null ? "has no original" : "does not run here") + ".");
                    return false;
                }
                // A non-null result describes how the two shaders differ, and any difference
                // disables the swap.
                string difference = FinalAscentNightShaders.Same(_plain, _giant);
                if (difference != null)
                {
                    _broken = true;
                    Plugin.Log.LogWarning(Tag + " Giant skin: no longer matches '" + Original + "' (" + difference + ") - PEAK changed the shader; rerun tools/NightShaderBundle/giant_skin.py.");
                    return false;
                }
                Plugin.Log.LogInfo(string.Format("{0} Giant skin: '{1}' loaded ({2}).", Tag, Giant, SystemInfo.graphicsDeviceType));
                return true;
            }
        }

        internal static void Wear(Renderer[] skin, bool on)
        {
            if (!on)
            {
                Undress();
                return;
            }
            // Turning on needs renderers and a validated shader; turning off always restores, even
            // if the shader never loaded.
            if (skin == null || !Ready)
            {
                return;
            }
            int count = 0;
            for (int i = 0; i < skin.Length; i++)
            {
                if (skin[i] == null) continue;
                foreach (Material one in skin[i].materials)
                {
                    // Only materials currently using the stock shader are swapped, each once, so
                    // repeated Wear calls never record the giant shader as an original.
                    if (one == null || one.shader == null || one.shader.name != Original || _worn.ContainsKey(one)) continue;
                    _worn[one] = one.shader;
                    Dress(one, _giant);
                    count++;
                }
            }
            if (count > 0)
            {
                Plugin.Log.LogInfo(string.Format("{0} Giant skin: {1} material(s) applied.", Tag, count));
            }
        }

        internal static void Undress()
        {
            foreach (KeyValuePair<Material, Shader> pair in _worn)
            {
                // Destroyed materials or shaders compare equal to null in Unity and are skipped,
                // but the map is still cleared.
                if (pair.Key != null && pair.Value != null)
                {
                    Dress(pair.Key, pair.Value);
                }
            }
            _worn.Clear();
        }

        private static void Dress(Material one, Shader shader)
        {
            if (one.shader == shader)
            {
                return;
            }
            // Keywords and render queue are saved before the swap and written back after it, so
            // the material keeps both across the shader change.
            string[] keywords = one.shaderKeywords;
            int queue = one.renderQueue;
            one.shader = shader;
            one.shaderKeywords = keywords;
            one.renderQueue = queue;
        }
    }
}
