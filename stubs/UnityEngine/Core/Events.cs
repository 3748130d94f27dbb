// Stand-in of UnityEngine.Events (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal abstract int ListenerCount { get; }

        public abstract void RemoveAllListeners();

        /// <summary>
        /// Always 0 here, so no listener ever counts as persistent; Unity counts the listeners set
        /// up in the Inspector.
        /// </summary>
        public int GetPersistentEventCount() => 0;

        /// <summary>
        /// Unity returns the method name and target of the persistent listener at the index, but
        /// this stub has none and gives an empty string and null for any index.
        /// </summary>
        public string GetPersistentMethodName(int index) => string.Empty;

        public Object GetPersistentTarget(int index) => null;

        protected static void InvokeAll<TDelegate>(List<TDelegate> listeners, Action<TDelegate> call)
        {
            foreach (TDelegate d in listeners.ToArray())
            {
                try
                {
                    call(d);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        internal override int ListenerCount => listeners.Count;

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public void Invoke() => InvokeAll(listeners, d => d());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        internal override int ListenerCount => listeners.Count;

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) => InvokeAll(listeners, d => d(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        private readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();

        internal override int ListenerCount => listeners.Count;

        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(listeners, d => d(arg0, arg1));
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        private readonly List<UnityAction<T0, T1, T2>> listeners = new List<UnityAction<T0, T1, T2>>();

        internal override int ListenerCount => listeners.Count;

        public void AddListener(UnityAction<T0, T1, T2> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => listeners.Remove(call);
        public override void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(listeners, d => d(arg0, arg1, arg2));
    }
}
