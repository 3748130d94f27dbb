// Stand-in of UnityEngine.GameObject (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformField;
        internal bool activeSelfField = true;
        private int sceneHandleField;

        internal int sceneHandle
        {
            get => sceneHandleField;
            set
            {
                sceneHandleField = value;
                Registry.Members++;
            }
        }
        private string tagField = "Untagged";
        private int layerField;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            Type transformType = typeof(Transform);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t != null && typeof(Transform).IsAssignableFrom(t))
                    {
                        transformType = t;
                    }
                }
            }
            transformField = (Transform)Lifecycle.Construct(transformType, this);
            this.components.Add(transformField);
            Registry.RegisterGameObject(this);
            if (components != null)
            {
                foreach (Type t in components)
                {
                    if (t != null && !typeof(Transform).IsAssignableFrom(t))
                    {
                        AddComponent(t);
                    }
                }
            }
        }

        public Transform transform
        {
            get
            {
                if (destroyed)
                {
                    throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
                }
                return transformField;
            }
        }

        public GameObject gameObject => this;

        public int layer
        {
            get => layerField;
            set => layerField = value;
        }

        public string tag
        {
            get => tagField;
            // Any non-empty string is stored as the tag, while Unity rejects with an error a tag
            // that is not defined in the project's tag list.
            set => tagField = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool isStatic { get; set; }

        public Scene scene
        {
            get
            {
                Transform root = transformField != null ? transformField.root : null;
                GameObject rootGo = root != null ? root.gameObjectField : this;
                return new Scene(rootGo.sceneHandle);
            }
        }

        public ulong sceneCullingMask => ulong.MaxValue;

        public bool activeSelf => activeSelfField;

        /// <summary>Stand-in: a prefab registered as an asset (its root is in no scene).</summary>
        internal bool IsAsset
        {
            get
            {
                Transform t = transformField;
                while (t != null && t.parentField != null)
                {
                    t = t.parentField;
                }
                return t != null && t.gameObjectField.sceneHandle == 0;
            }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfField)
                {
                    return false;
                }
                Transform p = transformField != null ? transformField.parentField : null;
                while (p != null)
                {
                    if (!p.gameObjectField.activeSelfField)
                    {
                        return false;
                    }
                    p = p.parentField;
                }
                return true;
            }
        }

        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false here, while
        /// Unity also reports an error that the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) => tagField == tag;

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfField == value)
            {
                return;
            }
            bool before = activeInHierarchy;
            activeSelfField = value;
            Registry.Members++;
            bool after = activeInHierarchy;
            if (before != after)
            {
                if (after)
                {
                    Lifecycle.ActivateHierarchy(this);
                }
                else
                {
                    Lifecycle.DeactivateHierarchy(this);
                }
            }
        }

        [Obsolete]
        public bool active
        {
            get => activeInHierarchy;
            set => SetActive(value);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent with an invalid type: " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transformField))
                {
                    return transformField;
                }
                return Lifecycle.ReplaceTransform(this, componentType);
            }
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true))
            {
                foreach (Component existing in components)
                {
                    if (existing.GetType() == componentType)
                    {
                        return null;
                    }
                }
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
            {
                foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (need != null && GetComponent(need) == null)
                    {
                        AddComponent(need);
                    }
                }
            }
            Component c = (Component)Lifecycle.Construct(componentType, this);
            components.Add(c);
            Registry.Members++;
            if (activeInHierarchy)
            {
                Lifecycle.ActivateComponent(c);
            }
            return c;
        }

        internal static bool Matches(Type type, Component c) => !ReferenceEquals(c, null) && !c.destroyed && type.IsInstanceOfType(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        /// <summary>
        /// Neither this nor the other lookups check whether the GameObject itself was destroyed. A
        /// destroyed object still answers, with null or empty results, since its components are
        /// flagged destroyed and Matches skips them. Unity throws MissingReferenceException for
        /// such calls.
        /// </summary>
        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (Matches(type, c))
                {
                    return c;
                }
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type))
                {
                    return c;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => Matches(typeof(T), c)).Cast<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(components.Where(c => Matches(typeof(T), c)).Cast<T>());
        }

        public Component[] GetComponents(Type type) => components.Where(c => Matches(type, c)).ToArray();

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(components.Where(c => Matches(type, c)));
        }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy))
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in transformField.children.ToArray())
            {
                foreach (GameObject g in child.gameObjectField.SelfAndDescendants(includeInactive))
                {
                    yield return g;
                }
            }
        }

        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            Transform t = transformField;
            while (t != null)
            {
                GameObject g = t.gameObjectField;
                if (includeInactive || g.activeInHierarchy)
                {
                    yield return g;
                }
                t = t.parentField;
            }
        }

        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject g in SelfAndDescendants(includeInactive))
            {
                Component c = g.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return SelfAndDescendants(includeInactive).SelectMany(g => g.components.Where(c => Matches(typeof(T), c))).Cast<T>().ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            return SelfAndDescendants(includeInactive).SelectMany(g => g.components.Where(c => Matches(type, c))).ToArray();
        }

        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (GameObject g in SelfAndAncestors(includeInactive))
            {
                Component c = g.GetComponent(type);
                if (c != null)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            return SelfAndAncestors(includeInactive).SelectMany(g => g.components.Where(c => Matches(typeof(T), c))).Cast<T>().ToArray();
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInParent<T>(includeInactive));
        }

        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            return SelfAndAncestors(includeInactive).SelectMany(g => g.components.Where(c => Matches(type, c))).ToArray();
        }

        // ---- messages ----

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !c.destroyed)
                {
                    received |= Lifecycle.CallMessage(mb, methodName, value);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        /// <summary>
        /// The options argument is ignored, and each object gets the message with
        /// DontRequireReceiver, so no error is logged when nothing receives it. In Unity,
        /// RequireReceiver makes BroadcastMessage log an error when no component handles the
        /// message.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject g in SelfAndDescendants(false).ToArray())
            {
                g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            }
        }

        /// <summary>
        /// As with BroadcastMessage, options is ignored and a message with no receiver is never
        /// reported, unlike Unity under RequireReceiver.
        /// </summary>
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject g in SelfAndAncestors(false).ToArray())
            {
                g.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
            }
        }

        // ---- statics ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string[] parts = name.TrimStart('/').Split('/');
            bool rootOnly = name.StartsWith("/");
            foreach (GameObject go in Registry.AllGameObjects())
            {
                if (go.destroyed || !go.activeInHierarchy || go.IsAsset || go.name != parts[parts.Length - 1])
                {
                    continue;
                }
                Transform t = go.transformField;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.parentField;
                    if (t == null || t.gameObjectField.name != parts[i])
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok && (parts.Length > 1 || !rootOnly || go.transformField.parentField == null))
                {
                    if (!rootOnly || t.parentField == null)
                    {
                        return go;
                    }
                }
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that no active scene object carries gives null here, and FindGameObjectsWithTag
        /// gives an empty array, whether or not the tag is defined; Unity throws a UnityException
        /// when the tag is not defined in the project.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            return Registry.AllGameObjects().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && !g.IsAsset && g.tagField == tag);
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            return Registry.AllGameObjects().Where(g => !g.destroyed && g.activeInHierarchy && !g.IsAsset && g.tagField == tag).ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Lifecycle.BuildPrimitive(go, type);
            return go;
        }

        // ---- destroy ----

        internal void DestroyGameObject()
        {
            if (destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                Lifecycle.DeactivateHierarchy(this);
            }
            DestroyTree();
            Transform parent = transformField.parentField;
            if (parent != null)
            {
                parent.children.Remove(transformField);
                transformField.parentField = null;
            }
        }

        private void DestroyTree()
        {
            foreach (Component c in components.ToArray())
            {
                if (c.awakeCalled)
                {
                    Lifecycle.StopCoroutinesOf(c);
                    Lifecycle.Call(c, Lifecycle.Hook.OnDestroy);
                }
            }
            foreach (Transform child in transformField.children.ToArray())
            {
                child.gameObjectField.DestroyTree();
            }
            foreach (Component c in components)
            {
                c.destroyed = true;
                if (c is MonoBehaviour mb)
                {
                    Coroutines.CancelDestroyToken(mb);
                }
            }
            destroyed = true;
            Registry.UnregisterGameObject(this);
        }
    }
}
