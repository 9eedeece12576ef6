// Stand-in for UnityEngine.Pool.ObjectPool<T>: a stack of released objects with Unity's callbacks, collection check and max size.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class ObjectPool<T> : IDisposable where T : class
    {
        readonly List<T> m_List;
        readonly Func<T> m_CreateFunc;
        readonly Action<T> m_ActionOnGet, m_ActionOnRelease, m_ActionOnDestroy;
        readonly int m_MaxSize;
        readonly bool m_CollectionCheck;

        public int CountAll { get; private set; }
        public int CountInactive => m_List.Count;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            m_List = new List<T>(defaultCapacity);
            m_CreateFunc = createFunc;
            m_MaxSize = maxSize;
            m_ActionOnGet = actionOnGet;
            m_ActionOnRelease = actionOnRelease;
            m_ActionOnDestroy = actionOnDestroy;
            m_CollectionCheck = collectionCheck;
        }

        public T Get()
        {
            T element;
            if (m_List.Count == 0)
            {
                element = m_CreateFunc();
                CountAll++;
            }
            else
            {
                int index = m_List.Count - 1;
                element = m_List[index];
                m_List.RemoveAt(index);
            }
            m_ActionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            // The check runs in every build here, while Unity performs the collection check only
            // in the Editor.
            if (m_CollectionCheck && m_List.Count > 0)
                foreach (T e in m_List)
                    if (ReferenceEquals(element, e))
                        throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            m_ActionOnRelease?.Invoke(element);
            if (CountInactive < m_MaxSize) m_List.Add(element);
            else
            {
                CountAll--;
                m_ActionOnDestroy?.Invoke(element);
            }
        }

        public void Clear()
        {
            if (m_ActionOnDestroy != null) foreach (T e in m_List) m_ActionOnDestroy(e);
            m_List.Clear();
            CountAll = 0;
        }

        public void Dispose() => Clear();
    }
}
