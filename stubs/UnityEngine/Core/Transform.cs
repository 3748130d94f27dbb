// Stand-in of UnityEngine.Transform (UnityEngine), written from the mod's callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionField;
        internal Quaternion localRotationField = Quaternion.identity;
        internal Vector3 localScaleField = Vector3.one;

        protected Transform()
        {
        }

        public bool hasChanged { get; set; } = true;

        public int hierarchyCapacity { get; set; } = 1;
        public int hierarchyCount => CountHierarchy(this);

        private static int CountHierarchy(Transform t)
        {
            int n = 1;
            foreach (Transform c in t.children)
            {
                n += CountHierarchy(c);
            }
            return n;
        }

        private void Changed()
        {
            hasChanged = true;
            Registry.Poses++;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => parentField;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentField != null)
                {
                    t = t.parentField;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count)
            {
                throw new UnityException("Transform child out of bounds");
            }
            return children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentField))
            {
                return;
            }
            if (!ReferenceEquals(p, null) && (p.destroyed || p.IsChildOf(this)))
            {
                if (!p.destroyed)
                {
                    Debug.LogError("Cannot make a GameObject a child of itself or of its own children.");
                }
                return;
            }
            GameObject go = gameObjectField;
            bool wasActive = go != null && go.activeInHierarchy;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            int oldScene = go != null ? go.scene.handle : 0;
            if (parentField != null)
            {
                parentField.children.Remove(this);
            }
            parentField = ReferenceEquals(p, null) ? null : p;
            if (parentField != null)
            {
                parentField.children.Add(this);
            }
            else if (go != null)
            {
                go.sceneHandle = oldScene;
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                if (parentField == null)
                {
                    localScaleField = worldScale;
                }
                else
                {
                    Vector3 ps = parentField.lossyScale;
                    localScaleField = new Vector3(
                        ps.x != 0f ? worldScale.x / ps.x : 0f,
                        ps.y != 0f ? worldScale.y / ps.y : 0f,
                        ps.z != 0f ? worldScale.z / ps.z : 0f);
                }
            }
            Changed();
            Registry.Members++;
            if (go != null)
            {
                bool isActive = go.activeInHierarchy;
                if (isActive && !wasActive)
                {
                    Lifecycle.ActivateHierarchy(go);
                }
                else if (!isActive && wasActive)
                {
                    Lifecycle.DeactivateHierarchy(go);
                }
            }
        }

        public void DetachChildren()
        {
            foreach (Transform c in children.ToArray())
            {
                c.SetParent(null, true);
            }
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null))
            {
                return false;
            }
            Transform t = this;
            while (t != null)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
                t = t.parentField;
            }
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            string[] parts = n.Split('/');
            Transform t = this;
            foreach (string part in parts)
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                if (part == "..")
                {
                    next = t.parentField;
                }
                else
                {
                    foreach (Transform c in t.children)
                    {
                        if (!c.destroyed && c.gameObjectField.name == part)
                        {
                            next = c;
                            break;
                        }
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        [Obsolete]
        public Transform FindChild(string n) => Find(n);

        private List<Transform> SiblingList()
        {
            return parentField != null ? parentField.children : null;
        }

        /// <summary>
        /// A root transform always answers 0 here, and SetSiblingIndex, SetAsFirstSibling and
        /// SetAsLastSibling leave it where it is. Unity, by contrast, keeps an order among a
        /// scene's root objects, reports a root's place in that order and can change it.
        /// </summary>
        public int GetSiblingIndex()
        {
            List<Transform> list = SiblingList();
            if (list != null)
            {
                return list.IndexOf(this);
            }
            return 0;
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = SiblingList();
            if (list == null)
            {
                return;
            }
            list.Remove(this);
            index = Math.Max(0, Math.Min(index, list.Count));
            list.Insert(index, this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// The loop runs over a copy of the children taken when it starts, so reparenting or
        /// destroying children inside a foreach neither skips nor repeats one here. Unity's
        /// enumerator instead reads the live child list by index on each step.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        // ---- local ----

        public Vector3 localPosition
        {
            get => localPositionField;
            set
            {
                localPositionField = value;
                Changed();
            }
        }

        public Quaternion localRotation
        {
            get => localRotationField;
            set
            {
                localRotationField = Quaternion.Normalize(value);
                Changed();
            }
        }

        public Vector3 localScale
        {
            get => localScaleField;
            set
            {
                localScaleField = value;
                Changed();
            }
        }

        public Vector3 localEulerAngles
        {
            get => localRotationField.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- world ----

        public Vector3 position
        {
            get => parentField == null ? localPositionField : parentField.TransformPoint(localPositionField);
            set
            {
                localPositionField = parentField == null ? value : parentField.InverseTransformPoint(value);
                Changed();
            }
        }

        public Quaternion rotation
        {
            get => parentField == null ? localRotationField : parentField.rotation * localRotationField;
            set
            {
                localRotationField = Quaternion.Normalize(parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value);
                Changed();
            }
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                if (parentField == null)
                {
                    return localScaleField;
                }
                // This multiplies the scales axis by axis and ignores every rotation in between,
                // while Unity works lossyScale out of the world matrix. For example, under a
                // parent scaled (2,1,1), a child turned 90° about y with unit local scale gets
                // (2,1,1) here but about (1,1,2) in Unity. SetParent with worldPositionStays
                // divides by this value, so it carries the same difference. Points and vectors
                // still agree, because TransformPoint and TransformVector compose each level in
                // turn.
                return Vector3.Scale(parentField.lossyScale, localScaleField);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        // The matrices as last worked out, and the count of poses they were worked out at.
        private Matrix4x4 toWorld, toLocal;
        private int toWorldAt, toLocalAt;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (toWorldAt != Registry.Poses)
                {
                    int at = Registry.Poses;
                    Matrix4x4 local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
                    toWorld = parentField == null ? local : parentField.localToWorldMatrix * local;
                    toWorldAt = at;
                }
                return toWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                if (toLocalAt != Registry.Poses)
                {
                    int at = Registry.Poses;
                    toLocal = localToWorldMatrix.inverse;
                    toLocalAt = at;
                }
                return toLocal;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = localPositionField;
            localRotation = localRotationField;
        }

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPositionField + localRotationField * Vector3.Scale(localScaleField, p);
            return parentField == null ? local : parentField.TransformPoint(local);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentField == null ? p : parentField.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotationField) * (inParent - localPositionField);
            return DivideScale(v, localScaleField);
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRotationField * Vector3.Scale(localScaleField, v);
            return parentField == null ? local : parentField.TransformVector(local);
        }

        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = parentField == null ? v : parentField.InverseTransformVector(v);
            return DivideScale(Quaternion.Inverse(localRotationField) * inParent, localScaleField);
        }

        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        private static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        // ---- movement ----

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World)
            {
                position += translation;
            }
            else
            {
                position += TransformDirection(translation);
            }
        }

        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
        public void Translate(float x, float y, float z, Space relativeTo) => Translate(new Vector3(x, y, z), relativeTo);

        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo != null)
            {
                position += relativeTo.TransformDirection(translation);
            }
            else
            {
                position += translation;
            }
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotationField * q;
            }
            else
            {
                rotation = rotation * (Quaternion.Inverse(rotation) * q * rotation);
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self)
            {
                localRotation = localRotationField * Quaternion.AngleAxis(angle, axis);
            }
            else
            {
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            }
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            Vector3 pos = position;
            position = point + q * (pos - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 0f)
            {
                rotation = Quaternion.LookRotation(dir, worldUp);
            }
        }

        internal static Transform CreateDefault() => new Transform();
    }
}
