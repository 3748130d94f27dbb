// Stand-in of the game's Zorro.Core helpers (Assembly-CSharp), written from the mod's callers in src/.
using System;
using UnityEngine;

namespace Zorro.Core
{
    // A scene singleton: the live component registers itself in Awake.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get { return _instance; }
        }

        protected virtual void Awake()
        {
            _instance = (T)this;
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }

    // A project asset singleton; made on first use when no asset was registered.
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = ScriptableObject.CreateInstance<T>();
                }
                return _instance;
            }
        }
    }

    // An optional value (Some/None).
    public struct Optionable<T>
    {
        private T _value;
        private bool _some;

        public bool IsSome => _some;
        public bool IsNone => !_some;

        public T Value
        {
            get
            {
                if (!_some)
                {
                    throw new InvalidOperationException("Optionable has no value");
                }
                return _value;
            }
        }

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value)
        {
            return new Optionable<T> { _value = value, _some = true };
        }

        public override string ToString()
        {
            return _some ? "Some(" + _value + ")" : "None";
        }
    }
}
