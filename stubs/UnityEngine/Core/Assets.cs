// Stand-in of UnityEngine.Resources, ResourceRequest, AssetBundle, AssetBundleCreateRequest and AssetBundleRequest (UnityEngine), written from the mod's callers in src/.
// The game's assets are not here: Resources hold what the host registers (StandIn.Host.AddResource), else nothing; a bundle file is
// the stand-in's own plain text, a line "Shader <name>" for each blank shader it holds (no real bundle format is read).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;

        public Object asset => loaded;
    }

    public sealed class Resources
    {
        internal static readonly List<KeyValuePair<string, Object>> Registered = new List<KeyValuePair<string, Object>>();

        private static string Normalize(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');

        internal static void Add(string path, Object asset)
        {
            if (asset is GameObject go)
            {
                go.sceneHandle = 0;
            }
            if (asset != null)
            {
                asset.persistent = true;
            }
            Registered.Add(new KeyValuePair<string, Object>(Normalize(path), asset));
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            string p = Normalize(path);
            foreach (KeyValuePair<string, Object> kv in Registered)
            {
                if (string.Equals(kv.Key, p, StringComparison.OrdinalIgnoreCase) && kv.Value != null && systemTypeInstance.IsInstanceOfType(kv.Value))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string p = Normalize(path);
            return Registered
                .Where(kv => kv.Value != null && systemTypeInstance.IsInstanceOfType(kv.Value)
                    && (p.Length == 0 || string.Equals(kv.Key, p, StringComparison.OrdinalIgnoreCase) || kv.Key.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)))
                .Select(kv => kv.Value)
                .ToArray();
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The asset is looked up at once, so the request already holds it when it is returned;
            // Unity loads it in the background over later frames.
            ResourceRequest r = new ResourceRequest { loaded = Load(path, type) };
            Host.TrackOperation(r);
            return r;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);

        public static Object GetBuiltinResource(Type type, string path) => Load("builtin/" + Normalize(path), type);

        public static Object[] FindObjectsOfTypeAll(Type type) => Registry.Find(type, true, false).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Registry.Find(typeof(T), true, false).Cast<T>().ToArray();

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Nothing is unloaded here; the operation is only tracked. Unity frees the assets that
            // nothing references.
            AsyncOperation op = new AsyncOperation();
            Host.TrackOperation(op);
            return op;
        }

        /// <summary>
        /// The body is empty in this stub, so the asset stays loaded and usable; Unity unloads it
        /// from memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundle bundle;

        public AssetBundle assetBundle => bundle;
    }

    public class AssetBundleRequest : ResourceRequest
    {
        internal Object[] all = new Object[0];

        public Object[] allAssets => all;
    }

    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> Loaded = new List<AssetBundle>();
        private List<Object> assets = new List<Object>();
        private string path;

        private AssetBundle()
        {
        }

        internal static string Key(string path) => Path.GetFullPath(path).Replace('\\', '/');

        /// <summary>Null when the file is absent; else a bundle holding the blank shaders its lines name (a line "Shader" and the name each).</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string key = Key(path);
            foreach (AssetBundle b in Loaded)
            {
                if (b.path == key && !b.destroyed)
                {
                    Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                    return null;
                }
            }
            AssetBundle bundle = new AssetBundle { path = key, name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string[] kindName = line.Trim().Split(new[] { ' ' }, 2);
                if (kindName.Length == 2 && kindName[0] == "Shader")
                {
                    bundle.assets.Add(Shader.Find(kindName[1].Trim()));
                }
            }
            Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            AssetBundleCreateRequest r = new AssetBundleCreateRequest { bundle = LoadFromFile(path) };
            Host.TrackOperation(r);
            return r;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Loaded.Where(b => !b.destroyed).ToArray();

        public bool isStreamedSceneAssetBundle => false;

        public string[] GetAllAssetNames() => assets.Select(a => a.name).ToArray();

        public bool Contains(string name) => assets.Any(a => a.name == name);

        public Object[] LoadAllAssets() => assets.ToArray();

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public Object[] LoadAllAssets(Type type) => assets.Where(type.IsInstanceOfType).ToArray();

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            string shortName = Path.GetFileNameWithoutExtension(name ?? string.Empty);
            return assets.FirstOrDefault(a => type.IsInstanceOfType(a) && (a.name == name || a.name == shortName));
        }

        public AssetBundleRequest LoadAllAssetsAsync() => LoadAllAssetsAsync(typeof(Object));

        public AssetBundleRequest LoadAllAssetsAsync<T>() => LoadAllAssetsAsync(typeof(T));

        public AssetBundleRequest LoadAllAssetsAsync(Type type)
        {
            Object[] all = LoadAllAssets(type);
            AssetBundleRequest r = new AssetBundleRequest { all = all, loaded = all.FirstOrDefault() };
            Host.TrackOperation(r);
            return r;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object a in assets)
                {
                    DestroyImmediate(a);
                }
            }
            assets.Clear();
            Loaded.Remove(this);
            DestroyImmediate(this);
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (AssetBundle b in Loaded.ToArray())
            {
                b.Unload(unloadAllObjects);
            }
        }
    }
}
