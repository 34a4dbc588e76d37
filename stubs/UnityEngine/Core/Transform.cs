// Stand-in for UnityEngine.Transform (part of the Unity stand-in, not the engine): the hierarchy, local and
// world position/rotation/scale, their matrices, and hasChanged set on every change.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        Transform m_Parent;
        List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        public bool hasChanged { get; set; } = true;

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        /// <summary>
        /// A root transform gives 0 here, while in Unity a root's index is its place among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
        public Transform root => m_Parent == null ? this : m_Parent.root;

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == other) return true;
            return false;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (m_Parent == newParent) return;
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            var oldParent = m_Parent;
            var before = gameObject.Live();
            oldParent?.m_Children.Remove(this);
            m_Parent = newParent;
            newParent?.m_Children.Add(this);
            // Only position and rotation are kept, and localScale stays as it was, while Unity
            // also changes it to keep the world scale.
            if (worldPositionStays)
            {
                m_LocalPosition = newParent == null ? position : newParent.InverseTransformPoint(position);
                m_LocalRotation = newParent == null ? rotation : Quaternion.Inverse(newParent.rotation) * rotation;
            }
            Changed();
            foreach (var c in before) if (!c.isLive) c.Deactivate();
            gameObject.ForEachInHierarchy(c => c.Activate());
            gameObject.ForEachInHierarchy(c => SendIfLive(c, "OnTransformParentChanged"));
            if (oldParent != null) foreach (var c in oldParent.gameObject.m_Components.ToArray()) SendIfLive(c, "OnTransformChildrenChanged");
            if (newParent != null) foreach (var c in newParent.gameObject.m_Components.ToArray()) SendIfLive(c, "OnTransformChildrenChanged");
        }

        static void SendIfLive(Component c, string message)
        {
            if (c.m_Awoken && c.isLive) Messages.Send(c, message);
        }

        internal void DetachFromParent()
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = null;
        }

        internal void ResetHierarchy()
        {
            m_Parent = null;
            m_Children = new List<Transform>();
        }

        void Changed()
        {
            hasChanged = true;
            foreach (var child in m_Children) child.Changed();
        }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; Changed(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; Changed(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; Changed(); } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale
        {
            get
            {
                // Multiplies scales axis by axis and ignores rotation, so with a rotated parent
                // the result can differ from Unity's, which takes the world matrix into account.
                var s = m_Parent == null ? Vector3.one : m_Parent.lossyScale;
                return Vector3.Scale(s, m_LocalScale);
            }
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    }
}
