// Stand-in of UnityEngine.ScriptableObject (UnityEngine), written from the mod's callers in src/.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public static ScriptableObject CreateInstance(string className)
        {
            Type t = null;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = a.GetType(className) ?? Array.Find(SafeTypes(a), x => x.Name == className);
                if (t != null)
                {
                    break;
                }
            }
            // An unknown name gives null with no message, whereas Unity also returns null but logs
            // an error.
            return t != null ? CreateInstance(t) : null;
        }

        private static Type[] SafeTypes(System.Reflection.Assembly a)
        {
            try
            {
                return a.GetTypes();
            }
            catch (System.Reflection.ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, x => x != null);
            }
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                return null;
            }
            ScriptableObject so = (ScriptableObject)Lifecycle.Construct(type, null);
            Lifecycle.Call(so, Lifecycle.Hook.Awake);
            Lifecycle.Call(so, Lifecycle.Hook.OnEnable);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        [Obsolete]
        public void SetDirty()
        {
        }
    }
}
