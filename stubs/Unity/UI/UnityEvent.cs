// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent (runtime listeners only, invoked in order).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Runtime listeners are not serialized, so an instantiated copy does not share them.
        [NonSerialized] List<Delegate> m_Calls;

        List<Delegate> Calls => m_Calls ??= new List<Delegate>();

        protected void AddCall(Delegate d) { if (d != null) Calls.Add(d); }
        protected void RemoveCall(Delegate d) { if (d != null) Calls.RemoveAll(c => c.Equals(d)); }
        // A snapshot, so listeners added or removed during Invoke take effect next time.
        protected Delegate[] Snapshot() => m_Calls == null || m_Calls.Count == 0 ? Array.Empty<Delegate>() : m_Calls.ToArray();

        public void RemoveAllListeners() => m_Calls?.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() { foreach (Delegate d in Snapshot()) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 arg0) { foreach (Delegate d in Snapshot()) ((UnityAction<T0>)d)(arg0); }
    }
}
