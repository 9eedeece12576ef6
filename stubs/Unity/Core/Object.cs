// Stand-in for UnityEngine.Object: name, identity, Unity's "destroyed object equals null" rule,
// Instantiate / Destroy / DontDestroyOnLoad and the Find* queries over the live objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_nextId;
        internal readonly int m_InstanceID = ++s_nextId;
        internal bool m_Destroyed;
        string m_Name;

        public virtual string name { get => m_Name; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        // ---- lifetime ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { if (IsAlive(obj)) EngineLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_Scene = Scene.DontDestroyOnLoadScene;
        }

        internal virtual void OnDestroyInternal() { m_Destroyed = true; }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)Instantiate((Object)original, parent, instantiateInWorldSpace);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return ObjectCloner.CloneGameObject(go, parent, instantiateInWorldSpace);
            if (original is Component c)
            {
                GameObject copy = ObjectCloner.CloneGameObject(c.gameObject, parent, instantiateInWorldSpace);
                int index = c.gameObject.m_Components.IndexOf(c);
                return copy.m_Components[index];
            }
            return ObjectCloner.CloneAsset(original);
        }

        // ---- queries ----
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// The sort mode is never read in this stub. Results come in the order
        /// EngineLoop.AllGameObjects yields them, with each object's components in list order.
        /// Unity instead sorts by instance ID when FindObjectsSortMode.InstanceID is passed.
        /// FindFirstObjectByType therefore gives the first match in that same order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            var result = new List<T>();
            foreach (GameObject go in EngineLoop.AllGameObjects())
            {
                if (!inactive && !go.activeInHierarchy) continue;
                if (go is T g) { result.Add(g); continue; }
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed && (inactive || !(c is Behaviour b) || b.enabled)) result.Add(t);
                }
            }
            return result.ToArray();
        }
    }
}
