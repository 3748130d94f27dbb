// Stand-in of UnityEngine.Object (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        private static int nextInstanceId;

        internal int instanceId;
        internal bool destroyed;
        internal bool destroyQueued;

        /// <summary>Stand-in: an asset the host registered (Resources, bundles), as opposed to an object made at run time.</summary>
        internal bool persistent;
        private string objectName = string.Empty;

        public Object()
        {
            instanceId = Interlocked.Increment(ref nextInstanceId);
            if (!(this is GameObject) && !(this is Component))
            {
                Registry.RegisterAsset(this);
            }
        }

        public string name
        {
            get
            {
                if (this is Component c && !ReferenceEquals(c.gameObjectField, null))
                {
                    return c.gameObjectField.name;
                }
                return objectName;
            }
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObjectField, null))
                {
                    c.gameObjectField.name = value;
                    return;
                }
                objectName = value ?? string.Empty;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            if (other == null)
            {
                return destroyed;
            }
            return false;
        }

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xRef = ReferenceEquals(x, null);
            bool yRef = ReferenceEquals(y, null);
            if (xRef && yRef)
            {
                return true;
            }
            if (yRef)
            {
                return x.destroyed;
            }
            if (xRef)
            {
                return y.destroyed;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.destroyed;

        // ---- destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            Registry.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is never read in this stub, so an object marked persistent is
        /// destroyed either way, unlike Unity, which refuses to destroy an asset unless the
        /// argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyGameObject();
            }
            else if (obj is Component c)
            {
                c.DestroyComponent();
            }
            else
            {
                obj.destroyed = true;
                if (obj is ScriptableObject)
                {
                    Lifecycle.Call(obj, Lifecycle.Hook.OnDisable);
                    Lifecycle.Call(obj, Lifecycle.Hook.OnDestroy);
                }
                Registry.UnregisterAsset(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c)
            {
                go = c.gameObject;
            }
            if (go == null)
            {
                return;
            }
            Transform root = go.transform.root;
            if (!ReferenceEquals(root, go.transform))
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- instantiate ----

        internal Object ShallowCopy()
        {
            Object copy = (Object)MemberwiseClone();
            copy.instanceId = Interlocked.Increment(ref nextInstanceId);
            copy.destroyed = false;
            copy.destroyQueued = false;
            Registry.RegisterAsset(copy);
            return copy;
        }

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        // ---- find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Registry.Find(typeof(T), false, false, false).Cast<T>().ToArray();

        /// <summary>
        /// sortMode is never read here or in the other FindObjectsByType overloads, so InstanceID
        /// does not sort the result and the order is whatever Registry.Find yields, unlike Unity,
        /// which orders the array by instance ID for that mode.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Registry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false, false).Cast<T>().ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
            => Registry.Find(type, false, false, false).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Registry.Find(type, findObjectsInactive == FindObjectsInactive.Include, false, false).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => Registry.Find(typeof(T), false, false, false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Registry.Find(typeof(T), includeInactive, false, false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Registry.Find(type, false, false, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Registry.Find(type, includeInactive, false, false).ToArray();

        public static T FindObjectOfType<T>() where T : Object => (T)Registry.Find(typeof(T), false, true, false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Registry.Find(typeof(T), includeInactive, true, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Registry.Find(type, false, true, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => Registry.Find(type, includeInactive, true, false).FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => (T)Registry.Find(typeof(T), false, true, false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)Registry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true, false).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type) => Registry.Find(type, false, true, false).FirstOrDefault();
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
            => Registry.Find(type, findObjectsInactive == FindObjectsInactive.Include, true, false).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => (T)Registry.Find(typeof(T), false, true, false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => (T)Registry.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true, false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type) => Registry.Find(type, false, true, false).FirstOrDefault();
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive)
            => Registry.Find(type, findObjectsInactive == FindObjectsInactive.Include, true, false).FirstOrDefault();
    }
}
