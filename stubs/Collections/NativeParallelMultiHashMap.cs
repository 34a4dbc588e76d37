// Stand-in for Unity.Collections (NativeParallelMultiHashMap): part of the Unity stand-in, not the real package.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : unmanaged
    {
        internal TKey m_Key;
        internal int m_Index;
    }

    // Copies share one managed table. Values of a key come back newest first, as in Unity,
    // whose buckets chain each new entry in front of the older ones.
    public struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged
    {
        Dictionary<TKey, List<TValue>> m_Table;

        /// <summary>
        /// The allocator is ignored, and capacity presizes only the key dictionary; Unity allocates
        /// native memory from the allocator with room for that many key-value pairs.
        /// </summary>
        public NativeParallelMultiHashMap(int capacity, Allocator allocator)
        {
            m_Table = new Dictionary<TKey, List<TValue>>(capacity);
        }

        public bool IsCreated => m_Table != null;

        public void Dispose() => m_Table = null;

        public void Clear() => m_Table.Clear();

        public void Add(TKey key, TValue item) => AddTo(m_Table, key, item);

        /// <summary>
        /// Here this counts dictionary slots for distinct keys, while Unity's capacity counts
        /// key-value pairs.
        /// </summary>
        public int Capacity
        {
            get => m_Table.EnsureCapacity(0);
            set => m_Table.EnsureCapacity(value);
        }

        public int Count()
        {
            int count = 0;
            foreach (var values in m_Table.Values)
            {
                count += values.Count;
            }
            return count;
        }

        public int CountValuesForKey(TKey key) => m_Table.TryGetValue(key, out var values) ? values.Count : 0;

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { m_Key = key, m_Index = -1 };
            if (m_Table.TryGetValue(key, out var values) && values.Count > 0)
            {
                it.m_Index = values.Count - 1;
                item = values[it.m_Index];
                return true;
            }
            item = default;
            return false;
        }

        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (it.m_Index > 0 && m_Table.TryGetValue(it.m_Key, out var values))
            {
                it.m_Index = Math.Min(it.m_Index, values.Count) - 1;
                item = values[it.m_Index];
                return true;
            }
            it.m_Index = -1;
            item = default;
            return false;
        }

        public bool SetValue(TValue item, NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (it.m_Index >= 0 && m_Table.TryGetValue(it.m_Key, out var values) && it.m_Index < values.Count)
            {
                values[it.m_Index] = item;
                return true;
            }
            return false;
        }

        // Older entries sit at lower indices, so the iteration (which walks down) is unaffected.
        public void Remove(NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (it.m_Index >= 0 && m_Table.TryGetValue(it.m_Key, out var values) && it.m_Index < values.Count)
            {
                values.RemoveAt(it.m_Index);
            }
        }

        public Enumerator GetValuesForKey(TKey key) => new Enumerator { m_Map = this, m_Key = key, m_First = true };

        public ParallelWriter AsParallelWriter() => new ParallelWriter { m_Table = m_Table };

        static void AddTo(Dictionary<TKey, List<TValue>> table, TKey key, TValue item)
        {
            if (!table.TryGetValue(key, out var values))
            {
                values = new List<TValue>();
                table.Add(key, values);
            }
            values.Add(item);
        }

        public struct Enumerator
        {
            internal NativeParallelMultiHashMap<TKey, TValue> m_Map;
            internal TKey m_Key;
            internal bool m_First;
            TValue m_Value;
            NativeParallelMultiHashMapIterator<TKey> m_Iterator;

            public TValue Current => m_Value;

            public bool MoveNext()
            {
                if (m_First)
                {
                    m_First = false;
                    return m_Map.TryGetFirstValue(m_Key, out m_Value, out m_Iterator);
                }
                return m_Map.TryGetNextValue(out m_Value, ref m_Iterator);
            }

            public Enumerator GetEnumerator() => this;
        }

        public struct ParallelWriter
        {
            internal Dictionary<TKey, List<TValue>> m_Table;

            /// <summary>
            /// This grows the table as needed; Unity's parallel writer does not resize, so there
            /// the capacity must be set beforehand.
            /// </summary>
            public void Add(TKey key, TValue item) => AddTo(m_Table, key, item);
        }
    }
}
