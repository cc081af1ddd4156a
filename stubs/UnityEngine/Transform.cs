// Stand-in for UnityEngine.Transform (the engine is not here): parent and children, local position/rotation/scale
// and the world values computed from them through the parents (real maths), the Transform*/InverseTransform*
// conversions, Rotate/LookAt, Find by path and sibling order.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;
using static UnityEngine.StandIn.CoreMath;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        public bool hasChanged { get; set; } = true;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Normalize(value); hasChanged = true; }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : Mul(m_Parent.rotation, m_LocalRotation);
            set => localRotation = m_Parent == null ? value : Mul(Inverse(m_Parent.rotation), value);
        }

        public Vector3 eulerAngles { get => ToEuler(rotation); set => rotation = Euler(value); }
        public Vector3 localEulerAngles { get => ToEuler(m_LocalRotation); set => localRotation = Euler(value); }
        /// <summary>
        /// This is the component-wise product of the local scales up the parent chain, with
        /// rotations ignored. Unity's lossyScale differs when a rotated parent has non-uniform
        /// scale, and so does the localScale that SetParent restores.
        /// </summary>
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => RotateVector(rotation, Vector3.forward); set => rotation = LookRotation(value, Vector3.up); }
        public Vector3 right { get => RotateVector(rotation, Vector3.right); set => rotation = FromTo(Vector3.right, value); }
        public Vector3 up { get => RotateVector(rotation, Vector3.up); set => rotation = FromTo(Vector3.up, value); }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null)
                    t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Matrix4x4 localToWorldMatrix => Columns(TransformVector(Vector3.right), TransformVector(Vector3.up), TransformVector(Vector3.forward), position);

        static Matrix4x4 Columns(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 c3) => new Matrix4x4
        {
            m00 = c0.x, m10 = c0.y, m20 = c0.z, m30 = 0f,
            m01 = c1.x, m11 = c1.y, m21 = c1.z, m31 = 0f,
            m02 = c2.x, m12 = c2.y, m22 = c2.z, m32 = 0f,
            m03 = c3.x, m13 = c3.y, m23 = c3.z, m33 = 1f,
        };

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent)
                return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make '" + name + "' a child of its own descendant.");
                return;
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool wasActive = m_GameObject.activeInHierarchy;
            int scene = root.m_GameObject.m_Scene;
            Attach(parent);
            if (parent == null)
                m_GameObject.m_Scene = scene;
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScale = parent == null ? ws : Unscale(ws, parent.lossyScale);
            }
            hasChanged = true;
            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive)
                Engine.HierarchyActivation(m_GameObject, nowActive);
        }

        // Links this transform under the parent (last child), with no change to local values and no messages.
        internal void Attach(Transform parent)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
                throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform child in t.m_Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// A root transform always reads 0 here, whereas Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here, whereas Unity reorders it among the
            // scene's root objects.
            if (m_Parent == null)
                return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (t == parent)
                    return true;
            }
            return false;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_LocalPosition + RotateVector(m_LocalRotation, Scale(m_LocalScale, position));
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            return Unscale(RotateVector(Inverse(m_LocalRotation), p - m_LocalPosition), m_LocalScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => RotateVector(rotation, direction);
        public Vector3 InverseTransformDirection(Vector3 direction) => RotateVector(Inverse(rotation), direction);

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = RotateVector(m_LocalRotation, Scale(m_LocalScale, vector));
            return m_Parent == null ? v : m_Parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            return Unscale(RotateVector(Inverse(m_LocalRotation), v), m_LocalScale);
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Euler(eulers);
            if (relativeTo == Space.Self)
                localRotation = Mul(m_LocalRotation, q);
            else
                rotation = Mul(q, rotation);
        }

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self)
                localRotation = Mul(m_LocalRotation, AngleAxis(angle, axis));
            else
                rotation = Mul(AngleAxis(angle, axis), rotation);
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
                rotation = LookRotation(dir, worldUp);
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < m_Children.Count; i++)
                yield return m_Children[i];
        }
    }

    /// <summary>
    /// Unity also names World = 0 in this enum. Here only Self is named, so the Rotate overloads
    /// treat any other value, such as default(Space), as world space.
    /// </summary>
    public enum Space { Self = 1 }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
