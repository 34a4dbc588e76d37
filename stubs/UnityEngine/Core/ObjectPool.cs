// Stand-in for UnityEngine.Pool.ObjectPool<T> (part of the Unity stand-in, not the engine).
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class ObjectPool<T> where T : class
    {
        readonly Stack<T> m_Free = new Stack<T>();
        readonly Func<T> m_Create;
        readonly Action<T> m_OnGet, m_OnRelease, m_OnDestroy;
        readonly int m_MaxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            m_Create = createFunc;
            m_OnGet = actionOnGet;
            m_OnRelease = actionOnRelease;
            m_OnDestroy = actionOnDestroy;
            m_MaxSize = maxSize;
        }

        public T Get()
        {
            var item = m_Free.Count > 0 ? m_Free.Pop() : m_Create();
            m_OnGet?.Invoke(item);
            return item;
        }

        public void Clear()
        {
            while (m_Free.Count > 0) m_OnDestroy?.Invoke(m_Free.Pop());
        }

        public void Release(T item)
        {
            // collectionCheck is ignored, so an item released twice is pushed twice, while Unity
            // throws when the item is already in the pool.
            m_OnRelease?.Invoke(item);
            if (m_Free.Count < m_MaxSize) m_Free.Push(item);
            else m_OnDestroy?.Invoke(item);
        }
    }
}
