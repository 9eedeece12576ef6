// Stand-in for UnityEngine.Transform: parent/children hierarchy, sibling order, path lookup and
// local/world position, rotation and scale.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal void CopyFrom(Transform other)
        {
            LocalPos = other.LocalPos;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
        }

        internal void TakeHierarchyFrom(Transform old)
        {
            m_Parent = old.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
            foreach (Transform c in old.m_Children) { c.m_Parent = this; m_Children.Add(c); }
            old.m_Children.Clear();
            old.m_Parent = null;
        }

        public bool hasChanged { get; set; }
        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : EngineLoop.RootIndex(gameObject);
        public void SetSiblingIndex(int index)
        {
            // On a root transform this does nothing in the stub, unlike Unity, which reorders the
            // object among the root objects of its scene.
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(Math.Clamp(index, 0, m_Parent.m_Children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => new List<Transform>(m_Children).GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // No check stops the new parent from being this transform or one of its descendants,
            // which would make a loop in the hierarchy; Unity refuses such a parent.
            if (p == m_Parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            var before = EngineLoop.ActivationSnapshot(gameObject);
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (p != null) gameObject.m_Scene = p.gameObject.scene;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            OnParentChanged();
            EngineLoop.ApplyActivationChanges(before);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;
        internal virtual void OnParentChanged() { }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children) if (c.name == part && !c.m_Destroyed) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        // ---- local and world space ----
        internal virtual Vector3 LocalPos { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Vector3 localPosition { get => LocalPos; set { LocalPos = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }

        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.TransformPoint(LocalPos) : LocalPos;
            set => localPosition = m_Parent != null ? m_Parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// This multiplies the local scales up the chain and ignores every rotation, so it matches
        /// Unity only when no rotated ancestor has a non-uniform scale; Unity's value takes such
        /// rotations into account.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform t = m_Parent; t != null; t = t.m_Parent) s = Vector3.Scale(s, t.m_LocalScale);
                return s;
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = LocalPos + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent != null ? m_Parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_Parent != null ? m_Parent.InverseTransformPoint(p) : p;
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (inParent - LocalPos);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(LocalPos, m_LocalRotation, m_LocalScale);
                return m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
            }
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

        // ---- component search through the hierarchy ----
        internal T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            T own = gameObject.GetComponent<T>();
            if (own != null) return own;
            foreach (Transform c in m_Children)
            {
                T found = c.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            list.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform c in t.m_Children) Collect(c, includeInactive, list);
        }
        internal T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }
}
