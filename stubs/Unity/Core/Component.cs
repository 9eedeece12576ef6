// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject m_GameObject;

        internal virtual void AttachTo(GameObject go)
        {
            m_GameObject = go;
            go.m_Components.Add(this);
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name; set { if (m_GameObject != null) m_GameObject.name = value; } }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy)
                {
                    if (value) EngineLoop.EnableBehaviour(mb); else EngineLoop.DisableBehaviour(mb);
                }
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.m_Awoken);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started, m_OnEnableCalled;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            m_Coroutines.Add(c);
            c.Step();
            return c;
        }

        /// <summary>
        /// Only the Coroutine overload exists in this stub; Unity's MonoBehaviour can also stop a
        /// coroutine by its IEnumerator or by method name, and StartCoroutine also takes a method
        /// name.
        /// </summary>
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); m_Coroutines.Remove(routine); } }
        public void StopAllCoroutines() { foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop(); m_Coroutines.Clear(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            EngineLoop.RegisterAsset(so);
            EngineLoop.InvokeMessage(so, "Awake");
            EngineLoop.InvokeMessage(so, "OnEnable");
            return so;
        }
    }
}
