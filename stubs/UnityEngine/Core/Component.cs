// Stand-in of UnityEngine.Component and UnityEngine.Behaviour (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic]
        internal static GameObject constructingFor;

        internal GameObject gameObjectField;
        internal bool awakeCalled;

        public Component()
        {
            gameObjectField = constructingFor;
            constructingFor = null;
        }

        public GameObject gameObject
        {
            get
            {
                ThrowIfDestroyed();
                return gameObjectField;
            }
        }

        public Transform transform
        {
            get
            {
                ThrowIfDestroyed();
                return gameObjectField?.transformField;
            }
        }

        internal void ThrowIfDestroyed()
        {
            if (destroyed)
            {
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
            }
        }

        public string tag
        {
            // The tag is read and written without the destroyed check that gameObject and
            // transform make; Unity throws MissingReferenceException for this on a destroyed
            // component.
            get => gameObjectField.tag;
            set => gameObjectField.tag = value;
        }

        public bool CompareTag(string tag) => gameObjectField.CompareTag(tag);

        /// <summary>
        /// These lookups and messages pass straight to the GameObject without checking whether this
        /// component was destroyed, whereas Unity throws MissingReferenceException when they are
        /// called on a destroyed component.
        /// </summary>
        public T GetComponent<T>() => gameObjectField.GetComponent<T>();
        public Component GetComponent(Type type) => gameObjectField.GetComponent(type);
        public Component GetComponent(string type) => gameObjectField.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObjectField.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => gameObjectField.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => gameObjectField.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObjectField.GetComponents(results);
        public Component[] GetComponents(Type type) => gameObjectField.GetComponents(type);
        public void GetComponents(Type type, List<Component> results) => gameObjectField.GetComponents(type, results);
        public T GetComponentInChildren<T>() => gameObjectField.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectField.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => gameObjectField.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => gameObjectField.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectField.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectField.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObjectField.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObjectField.GetComponentsInChildren(includeInactive, result);
        public Component[] GetComponentsInChildren(Type t) => gameObjectField.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => gameObjectField.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => gameObjectField.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObjectField.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => gameObjectField.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool includeInactive) => gameObjectField.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>() => gameObjectField.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObjectField.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => gameObjectField.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type t, bool includeInactive = false) => gameObjectField.GetComponentsInParent(t, includeInactive);

        public void SendMessage(string methodName) => gameObjectField.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => gameObjectField.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => gameObjectField.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => gameObjectField.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObjectField.BroadcastMessage(methodName, parameter, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObjectField.SendMessageUpwards(methodName, value, options);

        internal void DestroyComponent()
        {
            if (destroyed)
            {
                return;
            }
            if (this is Behaviour b && b.enabledState)
            {
                b.enabledState = false;
                Lifecycle.Call(this, Lifecycle.Hook.OnDisable);
            }
            Lifecycle.StopCoroutinesOf(this);
            if (awakeCalled)
            {
                Lifecycle.Call(this, Lifecycle.Hook.OnDestroy);
            }
            destroyed = true;
            gameObjectField?.components.Remove(this);
            Registry.Members++;
            if (this is MonoBehaviour mb)
            {
                Coroutines.CancelDestroyToken(mb);
            }
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledField = true;
        internal bool enabledState;

        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value)
                {
                    return;
                }
                enabledField = value;
                if (destroyed || gameObjectField == null || !awakeCalled || !gameObjectField.activeInHierarchy)
                {
                    return;
                }
                if (value && !enabledState)
                {
                    enabledState = true;
                    Lifecycle.Call(this, Lifecycle.Hook.OnEnable);
                }
                else if (!value && enabledState)
                {
                    enabledState = false;
                    Lifecycle.Call(this, Lifecycle.Hook.OnDisable);
                }
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledField && gameObjectField != null && gameObjectField.activeInHierarchy;
    }
}
