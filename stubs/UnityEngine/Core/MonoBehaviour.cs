// Stand-in of UnityEngine.MonoBehaviour (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool startCalled;

        public bool useGUILayout { get; set; } = true;

        public bool runInEditMode { get; set; }

        public System.Threading.CancellationToken destroyCancellationToken => Coroutines.DestroyToken(this);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            // When the object is inactive or destroyed, this overload returns null without logging
            // anything, and it has already called the named method by then. The IEnumerator
            // overload above logs the inactive-object error, and so does Unity.
            if (destroyed || gameObjectField == null || !gameObjectField.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            System.Reflection.MethodInfo m = Lifecycle.FindMethod(GetType(), methodName, value == null ? 0 : 1) ?? Lifecycle.FindMethod(GetType(), methodName, 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            IEnumerator routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 1 ? new[] { value } : null);
            if (destroyed || gameObjectField == null || !gameObjectField.activeInHierarchy)
            {
                return null;
            }
            return Coroutines.Start(this, routine, methodName);
        }

        [Obsolete]
        public Coroutine StartCoroutine_Auto(IEnumerator routine) => StartCoroutine(routine);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);

        public void StopCoroutine(string methodName) => Coroutines.Stop(this, methodName);

        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) => Invoker.Add(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Invoker.Add(this, methodName, time, repeatRate);

        public void CancelInvoke() => Invoker.CancelAll(this);

        public void CancelInvoke(string methodName) => Invoker.Cancel(this, methodName);

        public bool IsInvoking() => Invoker.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => Invoker.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
