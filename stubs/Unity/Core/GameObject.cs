// Stand-in for UnityEngine.GameObject: components, activation through the Transform hierarchy, layer and tag.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal Scene m_Scene;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool rect, Type[] components)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            bool wantsRect = rect || (components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t)));
            m_Transform = wantsRect ? new RectTransform() : new Transform();
            m_Transform.AttachTo(this);
            EngineLoop.Register(this);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is accepted as a layer in this stub, unlike Unity, which only allows layers 0 to
        /// 31 and reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => transform.root.gameObject.m_Scene;
        public bool CompareTag(string t) => tag == t;

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.parent) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = EngineLoop.ActivationSnapshot(this);
            m_ActiveSelf = value;
            EngineLoop.ApplyActivationChanges(before);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type.IsAbstract) throw new ArgumentException("Cannot add abstract component " + type.Name);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in new[] { rc.m_Type0, rc.m_Type1 })
                    if (req != null && GetComponent(req) == null)
                    {
                        if (typeof(RectTransform) == req) EnsureRectTransform();
                        else if (!typeof(Transform).IsAssignableFrom(req)) AddComponent(req);
                    }
            if (typeof(RectTransform) == type) return EnsureRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            c.AttachTo(this);
            EngineLoop.OnComponentAdded(c);
            return c;
        }

        internal RectTransform EnsureRectTransform()
        {
            if (m_Transform is RectTransform rt) return rt;
            var old = m_Transform;
            rt = new RectTransform();
            rt.CopyFrom(old);
            int index = m_Components.IndexOf(old);
            m_Components.Remove(old);
            m_Transform = rt;
            rt.AttachTo(this);
            m_Components.Remove(rt);
            m_Components.Insert(Math.Max(0, index), rt);
            rt.TakeHierarchyFrom(old);
            return rt;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        /// <summary>By name, or by a path of names ("Parent/Child"; a leading "/" anchors it at a root).</summary>
        public static GameObject Find(string name)
        {
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.transform;
                int i = parts.Length - 1;
                while (i > 0 && t.parent != null && t.parent.name == parts[i - 1]) { t = t.parent; i--; }
                if (i == 0 && (!rooted || t.parent == null)) return go;
            }
            return null;
        }
    }
}
