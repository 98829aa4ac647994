// Stand-in for the host (Unity): Transform - local position, rotation and scale under a parent, world values derived from the chain, children.
using System.Collections;
using System.Collections.Generic;
using ValheimStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Transform hierarchy. Only local position, rotation and scale are stored;
    /// world position, rotation and scale are recomputed by walking the parent chain on each read,
    /// and world writes are converted back into the parent's space. Reparenting moves the node
    /// between children lists and reports any change in hierarchy activity to Lifecycle.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(up, value) * rotation; }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = m_localRotation * Vector3.Scale(m_localScale, point) + m_localPosition;
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition);
            return new Vector3(Divide(unrotated.x, m_localScale.x), Divide(unrotated.y, m_localScale.y), Divide(unrotated.z, m_localScale.z));
        }

        private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                this.position = worldPosition;
                this.rotation = worldRotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                m_localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) Lifecycle.ActiveChanged(gameObject, isActive);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node != null; node = node.m_parent)
                if (node == parent) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in node.m_children)
                    if (child.name == part) { next = child; break; }
                if (next == null) return null;
                node = next;
            }
            return node;
        }

        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();
    }
}
