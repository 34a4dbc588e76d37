// Stand-in for Unity.Collections (NativeList): part of the Unity stand-in, not the real package.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    // Header shared by every copy of a NativeList (and its writers and deferred arrays).
    internal unsafe struct ListData
    {
        public void* Ptr;
        public int Length;
        public int Capacity;
        public int ElementSize;
        public int Alignment;
        public Allocator Allocator;

        public void Grow(int minCapacity)
        {
            int capacity = Math.Max(minCapacity, Math.Max(Capacity * 2, 4));
            void* ptr = UnsafeUtility.Malloc((long)capacity * ElementSize, Alignment, Allocator);
            System.Buffer.MemoryCopy(Ptr, ptr, (long)capacity * ElementSize, (long)Length * ElementSize);
            UnsafeUtility.Free(Ptr, Allocator);
            Ptr = ptr;
            Capacity = capacity;
        }
    }

    public unsafe struct NativeList<T> : IDisposable where T : struct
    {
        internal ListData* m_Data;

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_Data = (ListData*)UnsafeUtility.Malloc(sizeof(ListData), 8, allocator);
            m_Data->ElementSize = Unsafe.SizeOf<T>();
            m_Data->Alignment = UnsafeUtility.AlignOf<T>();
            m_Data->Allocator = allocator;
            m_Data->Capacity = Math.Max(initialCapacity, 1);
            m_Data->Length = 0;
            m_Data->Ptr = UnsafeUtility.Malloc((long)m_Data->Capacity * m_Data->ElementSize, m_Data->Alignment, allocator);
        }

        public bool IsCreated => m_Data != null;

        public int Length => m_Data->Length;

        public int Capacity => m_Data->Capacity;

        /// <summary>
        /// No bounds check in this stub, so any index reads or writes raw memory, even past Length.
        /// Unity, with collection checks enabled, throws for an index outside 0 to Length - 1.
        /// </summary>
        public T this[int index]
        {
            get => Unsafe.Add(ref Unsafe.AsRef<T>(m_Data->Ptr), index);
            set => Unsafe.Add(ref Unsafe.AsRef<T>(m_Data->Ptr), index) = value;
        }

        public void Add(in T value) => AddTo(m_Data, value);

        // Single-threaded stand-in: grows instead of overrunning if capacity is short.
        public void AddNoResize(T value) => AddTo(m_Data, value);

        public void Clear() => m_Data->Length = 0;

        public NativeArray<T> AsArray() => new NativeArray<T>(m_Data->Ptr, m_Data->Length, Allocator.None);

        public NativeArray<T> AsDeferredJobArray()
        {
            var array = new NativeArray<T>(null, 0, Allocator.None);
            array.m_Deferred = m_Data;
            return array;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { m_Data = m_Data };

        public void Dispose()
        {
            if (m_Data != null)
            {
                Allocator allocator = m_Data->Allocator;
                UnsafeUtility.Free(m_Data->Ptr, allocator);
                UnsafeUtility.Free(m_Data, allocator);
                m_Data = null;
            }
        }

        public static implicit operator NativeArray<T>(NativeList<T> list) => list.AsArray();

        static void AddTo(ListData* data, in T value)
        {
            if (data->Length >= data->Capacity)
            {
                data->Grow(data->Length + 1);
            }
            Unsafe.Add(ref Unsafe.AsRef<T>(data->Ptr), data->Length) = value;
            data->Length++;
        }

        public struct ParallelWriter
        {
            internal ListData* m_Data;

            // Single-threaded stand-in: grows instead of overrunning if capacity is short.
            public void AddNoResize(T value) => AddTo(m_Data, value);
        }
    }
}
