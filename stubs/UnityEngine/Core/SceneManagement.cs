// Stand-in of UnityEngine.SceneManagement (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public enum UnloadSceneOptions
    {
        None = 0,
        UnloadAllEmbeddedSceneObjects = 1
    }

    [Serializable]
    public struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int value;

        public SceneHandle(int value)
        {
            this.value = value;
        }

        public static implicit operator int(SceneHandle h) => h.value;
        public static explicit operator SceneHandle(int v) => new SceneHandle(v);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;
        public bool Equals(SceneHandle other) => value == other.value;
        public override bool Equals(object obj) => obj is SceneHandle h && h.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => value.ToString();
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public SceneHandle handle => new SceneHandle(m_Handle);

        internal SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data != null ? Data.buildIndex : -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool isDirty => false;
        /// <summary>
        /// This is a plain auto-property of the struct, so a value set on one Scene copy is lost in
        /// every other copy, such as a later GetActiveScene result. In Unity the flag stays with
        /// the scene itself.
        /// </summary>
        public bool isSubScene { get; set; }
        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => Data != null;

        /// <summary>
        /// Unity throws an ArgumentException for a scene that is not loaded. Here any handle is
        /// accepted and returns whatever live root objects still carry it, or an empty array.
        /// </summary>
        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return Registry.AllGameObjects().Where(g => !g.destroyed && g.transformField.parentField == null && g.sceneHandle == h).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal int handle;
            internal string name;
            internal string path;
            internal int buildIndex;
            internal bool loaded;
        }

        internal const int DontDestroyOnLoadHandle = -1;
        private static int nextHandle = 2;
        private static readonly Dictionary<int, SceneData> Scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> Loaded = new List<SceneData>();
        private static readonly List<KeyValuePair<string, LoadSceneMode>> Pending = new List<KeyValuePair<string, LoadSceneMode>>();

        /// <summary>Names the host registers as the game's build list (index = build index).</summary>
        internal static readonly List<string> BuildScenes = new List<string>();

        /// <summary>Per scene name, what places its objects on load (Host.OnSceneLoad).</summary>
        internal static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();

        internal static int ActiveHandle { get; private set; }

        static SceneManager()
        {
            Scenes[DontDestroyOnLoadHandle] = new SceneData { handle = DontDestroyOnLoadHandle, name = "DontDestroyOnLoad", path = string.Empty, buildIndex = -1, loaded = true };
            SceneData first = new SceneData { handle = 1, name = string.Empty, path = string.Empty, buildIndex = 0, loaded = true };
            Scenes[1] = first;
            Loaded.Add(first);
            ActiveHandle = 1;
        }

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event Events.UnityAction<Scene> sceneUnloaded;
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData GetData(int handle)
        {
            Scenes.TryGetValue(handle, out SceneData d);
            return d;
        }

        public static int sceneCount => Loaded.Count;
        public static int loadedSceneCount => Loaded.Count;
        public static int sceneCountInBuildSettings => BuildScenes.Count;

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded || (int)scene.handle == DontDestroyOnLoadHandle)
            {
                return false;
            }
            Scene old = GetActiveScene();
            ActiveHandle = scene.handle;
            if (old != scene)
            {
                activeSceneChanged?.Invoke(old, scene);
            }
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= Loaded.Count)
            {
                throw new ArgumentException("Invalid scene index " + index);
            }
            return new Scene(Loaded[index].handle);
        }

        public static Scene GetSceneByName(string name)
        {
            // Only the name is compared here, whereas Unity's GetSceneByName also accepts the
            // scene's path.
            SceneData d = Loaded.FirstOrDefault(s => s.name == name);
            return new Scene(d != null ? d.handle : 0);
        }

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            SceneData d = Loaded.FirstOrDefault(s => s.buildIndex == buildIndex);
            return new Scene(d != null ? d.handle : 0);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid())
            {
                throw new ArgumentException("Invalid GameObject or scene.");
            }
            if (go.transform.parent != null)
            {
                throw new ArgumentException("Gameobject is not a root in a scene");
            }
            go.sceneHandle = scene.handle;
        }

        public static Scene CreateScene(string sceneName)
        {
            // Nothing checks for a name already in use, whereas Unity's CreateScene throws an
            // ArgumentException when a loaded scene has that name.
            SceneData d = new SceneData { handle = nextHandle++, name = sceneName, path = string.Empty, buildIndex = -1, loaded = true };
            Scenes[d.handle] = d;
            Loaded.Add(d);
            return new Scene(d.handle);
        }

        /// <summary>Unity loads on the next frame; the stand-in's frame loop performs it.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Any name is queued, even one missing from BuildScenes, whereas Unity logs an error
            // and loads nothing for a scene outside the build settings.
            Pending.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
        }

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            // An index outside BuildScenes becomes a made-up name such as Scene7 and is still
            // queued, whereas Unity logs an error instead.
            string name = sceneBuildIndex >= 0 && sceneBuildIndex < BuildScenes.Count ? BuildScenes[sceneBuildIndex] : "Scene" + sceneBuildIndex;
            LoadScene(name, mode);
        }

        internal static void LoadPending()
        {
            while (Pending.Count > 0)
            {
                KeyValuePair<string, LoadSceneMode> p = Pending[0];
                Pending.RemoveAt(0);
                LoadNow(p.Key, p.Value);
            }
        }

        /// <summary>Loads a scene at once: Single unloads the loaded scenes (their objects are destroyed, DontDestroyOnLoad ones stay).</summary>
        internal static Scene LoadNow(string sceneName, LoadSceneMode mode)
        {
            Scene oldActive = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData d in Loaded.ToArray())
                {
                    Unload(d);
                }
            }
            int buildIndex = BuildScenes.IndexOf(sceneName);
            SceneData data = new SceneData
            {
                handle = nextHandle++,
                name = sceneName,
                path = "Assets/Scenes/" + sceneName + ".unity",
                buildIndex = buildIndex,
                loaded = true
            };
            Scenes[data.handle] = data;
            Loaded.Add(data);
            Scene scene = new Scene(data.handle);
            if (mode == LoadSceneMode.Single)
            {
                ActiveHandle = data.handle;
                Time.levelLoadTime = Time.timeValue;
            }
            if (Builders.TryGetValue(sceneName, out Action<Scene> build))
            {
                build(scene);
            }
            sceneLoaded?.Invoke(scene, mode);
            if (mode == LoadSceneMode.Single)
            {
                activeSceneChanged?.Invoke(oldActive, scene);
            }
            return scene;
        }

        private static void Unload(SceneData d)
        {
            Scene s = new Scene(d.handle);
            foreach (GameObject go in s.GetRootGameObjects())
            {
                // Unity keeps DontSave objects when a scene goes away.
                if ((go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                {
                    Object.DestroyNow(go);
                }
            }
            d.loaded = false;
            Loaded.Remove(d);
            sceneUnloaded?.Invoke(s);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            // The returned operation is newly made and not linked to the queued load, whereas
            // Unity's reports that load's progress.
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = GetData(scene.handle);
            if (d != null && d.loaded)
            {
                Unload(d);
            }
            return new AsyncOperation();
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

    }
}
