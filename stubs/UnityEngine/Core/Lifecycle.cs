// Stand-in machinery of the UnityEngine stand-in: calls the behaviours' message methods (never named by src/).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Looks up message methods by name through reflection, searching the object's own classes up
    /// to MonoBehaviour or ScriptableObject, and caches them per type. It calls those methods and
    /// logs their exceptions. It also constructs components with their owner set, and runs Awake
    /// and OnEnable for components in an active hierarchy. When a hierarchy goes inactive, it runs
    /// OnDisable and stops each behaviour's coroutines and Invoke timers. It can also swap a
    /// GameObject's Transform and add the components of a primitive.
    /// </summary>
    internal static class Lifecycle
    {
        internal enum Hook
        {
            Awake,
            OnEnable,
            Start,
            Update,
            LateUpdate,
            FixedUpdate,
            OnDisable,
            OnDestroy,
            OnApplicationQuit,
            OnValidate,
            Reset
        }

        private static readonly Dictionary<Type, MethodInfo[]> HookCache = new Dictionary<Type, MethodInfo[]>();
        private static readonly Dictionary<Type, int> OrderCache = new Dictionary<Type, int>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly int HookCount = Enum.GetValues(typeof(Hook)).Length;

        internal static MethodInfo FindMethod(Type type, string name, int parameterCount)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length == parameterCount && !m.IsGenericMethodDefinition)
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        internal static MethodInfo GetHook(Type type, Hook hook)
        {
            MethodInfo[] hooks;
            lock (HookCache)
            {
                if (!HookCache.TryGetValue(type, out hooks))
                {
                    hooks = new MethodInfo[HookCount];
                    for (int i = 0; i < HookCount; i++)
                    {
                        hooks[i] = FindMethod(type, ((Hook)i).ToString(), 0);
                    }
                    HookCache[type] = hooks;
                }
            }
            return hooks[(int)hook];
        }

        internal static bool HasHook(Object obj, Hook hook) => GetHook(obj.GetType(), hook) != null;

        internal static int ExecutionOrder(Type type)
        {
            lock (OrderCache)
            {
                if (!OrderCache.TryGetValue(type, out int order))
                {
                    DefaultExecutionOrder attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                    order = attr != null ? attr.order : 0;
                    OrderCache[type] = order;
                }
                return order;
            }
        }

        /// <summary>Calls a message method (Awake, Update, ...) of a MonoBehaviour or ScriptableObject; exceptions are logged as Unity logs them.</summary>
        internal static void Call(Object obj, Hook hook)
        {
            if (!(obj is MonoBehaviour) && !(obj is ScriptableObject))
            {
                return;
            }
            MethodInfo m = GetHook(obj.GetType(), hook);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(obj, null);
                if (result is IEnumerator routine && obj is MonoBehaviour mb && !mb.destroyed)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, obj);
            }
        }

        internal static bool CallMessage(MonoBehaviour mb, string methodName, object value)
        {
            Type type = mb.GetType();
            MethodInfo m;
            lock (MessageCache)
            {
                if (!MessageCache.TryGetValue((type, methodName + (value != null ? "/1" : "/0")), out m))
                {
                    m = value != null ? FindMethod(type, methodName, 1) ?? FindMethod(type, methodName, 0) : FindMethod(type, methodName, 0) ?? FindMethod(type, methodName, 1);
                    MessageCache[(type, methodName + (value != null ? "/1" : "/0"))] = m;
                }
            }
            if (m == null)
            {
                return false;
            }
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { value } : null);
                if (result is IEnumerator routine)
                {
                    mb.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, mb);
            }
            return true;
        }

        internal static Object Construct(Type type, GameObject owner)
        {
            GameObject previous = Component.constructingFor;
            Component.constructingFor = owner;
            try
            {
                if (type == typeof(Transform))
                {
                    return Transform.CreateDefault();
                }
                return (Object)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                Component.constructingFor = previous;
            }
        }

        internal static void ActivateComponent(Component c)
        {
            // A prefab held as an asset is never woken: its clones are.
            if (c.destroyed || c.gameObjectField == null || !c.gameObjectField.activeInHierarchy || c.gameObjectField.IsAsset)
            {
                return;
            }
            if (!c.awakeCalled)
            {
                c.awakeCalled = true;
                Call(c, Hook.Awake);
            }
            if (c is Behaviour b && b.enabledField && !b.enabledState && !b.destroyed && b.gameObjectField.activeInHierarchy)
            {
                b.enabledState = true;
                Call(b, Hook.OnEnable);
            }
        }

        internal static void ActivateHierarchy(GameObject go)
        {
            foreach (GameObject g in go.SelfAndDescendants(false).ToList())
            {
                foreach (Component c in g.components.ToArray())
                {
                    ActivateComponent(c);
                }
            }
        }

        private static void CollectActiveSelf(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.transformField.children)
            {
                if (child.gameObjectField.activeSelfField)
                {
                    CollectActiveSelf(child.gameObjectField, list);
                }
            }
        }

        internal static void DeactivateHierarchy(GameObject go)
        {
            List<GameObject> list = new List<GameObject>();
            CollectActiveSelf(go, list);
            foreach (GameObject g in list)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c is Behaviour b && b.enabledState)
                    {
                        b.enabledState = false;
                        Call(b, Hook.OnDisable);
                    }
                    StopCoroutinesOf(c);
                }
            }
        }

        internal static void StopCoroutinesOf(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Invoker.CancelAll(mb);
            }
        }

        internal static Transform ReplaceTransform(GameObject go, Type transformType)
        {
            Transform old = go.transformField;
            Transform t = (Transform)Construct(transformType, go);
            t.localPositionField = old.localPositionField;
            t.localRotationField = old.localRotationField;
            t.localScaleField = old.localScaleField;
            t.parentField = old.parentField;
            if (old.parentField != null)
            {
                int i = old.parentField.children.IndexOf(old);
                old.parentField.children[i] = t;
            }
            foreach (Transform child in old.children)
            {
                child.parentField = t;
                t.children.Add(child);
            }
            old.children.Clear();
            old.parentField = null;
            old.destroyed = true;
            int index = go.components.IndexOf(old);
            go.components[index] = t;
            go.transformField = t;
            t.awakeCalled = true;
            Registry.Touch();
            return t;
        }

        internal static void BuildPrimitive(GameObject go, PrimitiveType type)
        {
            Assembly asm = typeof(GameObject).Assembly;
            Type filter = asm.GetType("UnityEngine.MeshFilter");
            Type renderer = asm.GetType("UnityEngine.MeshRenderer");
            string colliderName;
            switch (type)
            {
                case PrimitiveType.Sphere: colliderName = "UnityEngine.SphereCollider"; break;
                case PrimitiveType.Capsule: colliderName = "UnityEngine.CapsuleCollider"; break;
                case PrimitiveType.Cube: colliderName = "UnityEngine.BoxCollider"; break;
                case PrimitiveType.Quad: colliderName = "UnityEngine.MeshCollider"; break;
                // Any type not listed above, including Cylinder, gets a MeshCollider here; Unity's
                // GameObject.CreatePrimitive gives a cylinder a CapsuleCollider instead.
                default: colliderName = "UnityEngine.MeshCollider"; break;
            }
            Type collider = asm.GetType(colliderName);
            if (filter != null)
            {
                go.AddComponent(filter);
            }
            if (renderer != null)
            {
                go.AddComponent(renderer);
            }
            if (collider != null)
            {
                go.AddComponent(collider);
            }
            // The primitive's plain mesh, which its mesh collider (plane, quad, cylinder) holds too.
            go.GetComponent<MeshFilter>().sharedMesh = Primitives.Of(type);
            if (go.GetComponent<MeshCollider>() is MeshCollider mesh)
            {
                mesh.sharedMesh = Primitives.Of(type);
            }
        }
    }
}
