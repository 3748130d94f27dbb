// Stand-in machinery of Object.Instantiate for the UnityEngine stand-in (never named by src/).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original.destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is GameObject || original is Component)
            {
                GameObject srcGo = original as GameObject ?? ((Component)original).gameObjectField;
                Dictionary<Object, Object> map = new Dictionary<Object, Object>();
                List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
                GameObject clone = CloneTree(srcGo, map, pairs);
                clone.name = srcGo.name + "(Clone)";
                clone.sceneHandle = SceneManagement.SceneManager.ActiveHandle;
                foreach (KeyValuePair<Component, Component> p in pairs)
                {
                    CopyFields(p.Key, p.Value, map);
                }
                bool wantActive = srcGo.activeSelfField;
                clone.activeSelfField = false;
                Transform srcT = srcGo.transformField;
                Transform cloneT = clone.transformField;
                // The clone starts as a root with the original's world pose.
                cloneT.localPositionField = srcT.position;
                cloneT.localRotationField = srcT.rotation;
                cloneT.localScaleField = srcT.lossyScale;
                if (!ReferenceEquals(parent, null))
                {
                    cloneT.SetParent(parent, worldPositionStays || position.HasValue);
                    if (!worldPositionStays && !position.HasValue)
                    {
                        cloneT.localPositionField = srcT.localPositionField;
                        cloneT.localRotationField = srcT.localRotationField;
                        cloneT.localScaleField = srcT.localScaleField;
                    }
                }
                if (position.HasValue)
                {
                    clone.transformField.position = position.Value;
                }
                if (rotation.HasValue)
                {
                    clone.transformField.rotation = rotation.Value;
                }
                clone.activeSelfField = wantActive;
                Registry.Touch();
                if (clone.activeInHierarchy)
                {
                    Lifecycle.ActivateHierarchy(clone);
                }
                return original is GameObject ? clone : map[original];
            }
            Object copy;
            if (original is ScriptableObject)
            {
                copy = Lifecycle.Construct(original.GetType(), null);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.hideFlags = original.hideFlags;
                copy.name = original.name + "(Clone)";
                Lifecycle.Call(copy, Lifecycle.Hook.Awake);
                Lifecycle.Call(copy, Lifecycle.Hook.OnEnable);
                return copy;
            }
            copy = original.ShallowCopy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject dst = new GameObject(src.name, src.transformField.GetType());
            dst.activeSelfField = src.activeSelfField;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            dst.isStatic = src.isStatic;
            map[src] = dst;
            Transform st = src.transformField;
            Transform dt = dst.transformField;
            map[st] = dt;
            dt.localPositionField = st.localPositionField;
            dt.localRotationField = st.localRotationField;
            dt.localScaleField = st.localScaleField;
            if (st.GetType() != typeof(Transform))
            {
                pairs.Add(new KeyValuePair<Component, Component>(st, dt));
            }
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                Component copy = (Component)Lifecycle.Construct(c.GetType(), dst);
                if (c is Behaviour b)
                {
                    ((Behaviour)copy).enabledField = b.enabledField;
                }
                copy.hideFlags = c.hideFlags;
                dst.components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in st.children)
            {
                GameObject childClone = CloneTree(child.gameObjectField, map, pairs);
                childClone.transformField.parentField = dt;
                dt.children.Add(childClone.transformField);
            }
            return dst;
        }

        private static bool IsCoreBase(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(object);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out FieldInfo[] fields))
                {
                    return fields;
                }
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType)
                {
                    bool engine = t.Assembly == EngineAssembly;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral)
                        {
                            continue;
                        }
                        if (engine)
                        {
                            if (!f.IsInitOnly)
                            {
                                list.Add(f);
                            }
                            continue;
                        }
                        if (f.IsInitOnly || f.IsNotSerialized)
                        {
                            continue;
                        }
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false))
                        {
                            if (IsSerializableType(f.FieldType) || f.IsDefined(typeof(SerializeReference), false))
                            {
                                list.Add(f);
                            }
                        }
                    }
                }
                fields = list.ToArray();
                FieldCache[type] = fields;
                return fields;
            }
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }
            if (t.Assembly == EngineAssembly)
            {
                return true;
            }
            if (t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t))
            {
                return false;
            }
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case UnityEventBase ev:
                    // A UnityEvent field becomes a new, empty event in the clone, so no listeners
                    // set up in the original carry over; Unity copies an event's persistent
                    // listeners along with the rest of the serialized data.
                    return Activator.CreateInstance(ev.GetType(), true);
                case string _:
                    return value;
                case Array array:
                    if (array.Rank != 1)
                    {
                        return array.Clone();
                    }
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                    }
                    return copy;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum)
            {
                return value;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object item in (IList)value)
                {
                    list.Add(CopyValue(item, map, depth + 1));
                }
                return list;
            }
            // A serializable struct and a class from the engine assembly come back as the same
            // value. The clone shares such a class instance with the original, and Object
            // references inside such a struct are not remapped to the clone's own objects. Unity
            // copies this serialized data and remaps references that point into the copied
            // hierarchy.
            if (t.Assembly == EngineAssembly || t.IsValueType || depth > 8 || !t.IsDefined(typeof(SerializableAttribute), false))
            {
                return value;
            }
            // Each [Serializable] class value is copied on its own here. So two
            // [SerializeReference] fields that share one instance in the original get two separate
            // instances in the clone, while Unity keeps such references shared within the copied
            // object.
            object clone;
            try
            {
                clone = Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return value;
            }
            foreach (FieldInfo f in FieldsOf(t))
            {
                f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            }
            return clone;
        }
    }
}
