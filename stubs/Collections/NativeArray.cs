// Stand-in for Unity.Collections (NativeArray, Allocator): part of the Unity stand-in, not the real package.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator
    {
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    // Copies share one unmanaged buffer. A deferred array (from NativeList.AsDeferredJobArray) reads
    // pointer and length from the list header each time, so it sees what earlier jobs added.
    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_Allocator;
        internal ListData* m_Deferred;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Buffer = UnsafeUtility.Malloc((long)length * Unsafe.SizeOf<T>(), UnsafeUtility.AlignOf<T>(), allocator);
            m_Length = length;
            m_Allocator = allocator;
            m_Deferred = null;
            if (options == NativeArrayOptions.ClearMemory)
            {
                NativeMemory.Clear(m_Buffer, (nuint)((long)length * Unsafe.SizeOf<T>()));
            }
        }

        public NativeArray(T[] array, Allocator allocator)
            : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            array.AsSpan().CopyTo(AsSpan());
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
            : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            array.AsSpan().CopyTo(AsSpan());
        }

        internal NativeArray(void* buffer, int length, Allocator allocator)
        {
            m_Buffer = buffer;
            m_Length = length;
            m_Allocator = allocator;
            m_Deferred = null;
        }

        internal void* Buffer => m_Deferred == null ? m_Buffer : m_Deferred->Ptr;

        public bool IsCreated => m_Buffer != null || m_Deferred != null;

        public int Length => m_Deferred == null ? m_Length : m_Deferred->Length;

        public T this[int index]
        {
            // There is no bounds check in this stub; Unity's indexer throws on an out-of-range
            // index when collection safety checks are on.
            get => Unsafe.Add(ref Unsafe.AsRef<T>(Buffer), index);
            set => Unsafe.Add(ref Unsafe.AsRef<T>(Buffer), index) = value;
        }

        internal Span<T> AsSpan() => new Span<T>(Buffer, Length);

        public void Dispose()
        {
            if (m_Buffer != null && m_Allocator > Allocator.None)
            {
                UnsafeUtility.Free(m_Buffer, m_Allocator);
            }
            m_Buffer = null;
            m_Deferred = null;
            m_Length = 0;
        }

        /// <summary>
        /// Span copying here lets a shorter source fill only the start of this array, whereas
        /// Unity's CopyFrom throws unless both lengths are equal.
        /// </summary>
        public void CopyFrom(NativeArray<T> array) => array.AsSpan().CopyTo(AsSpan());

        public T[] ToArray() => AsSpan().ToArray();

        public Enumerator GetEnumerator() => new Enumerator { m_Array = this, m_Index = -1 };

        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            // Here the length is rescaled for a U of another size, whereas Unity's
            // Reinterpret<U>() without a size argument throws unless T and U are the same size.
            return new NativeArray<U>(Buffer, Length * Unsafe.SizeOf<T>() / Unsafe.SizeOf<U>(), Allocator.None);
        }

        public struct Enumerator
        {
            internal NativeArray<T> m_Array;
            internal int m_Index;

            public T Current => m_Array[m_Index];

            public bool MoveNext() => ++m_Index < m_Array.Length;
        }
    }

    public static class NativeSortExtension
    {
        public static unsafe void Sort<T, U>(this NativeArray<T> array, U comp) where T : unmanaged where U : IComparer<T>
        {
            new Span<T>(array.Buffer, array.Length).Sort(comp);
        }

        public static unsafe void Sort<T>(this NativeList<T> list) where T : unmanaged, IComparable<T>
        {
            new Span<T>(list.m_Data->Ptr, list.m_Data->Length).Sort();
        }
    }

    public static class ListExtensions
    {
        public static NativeArray<T> ToNativeArray<T>(this List<T> list, Allocator allocator) where T : unmanaged
        {
            var array = new NativeArray<T>(list.Count, allocator, NativeArrayOptions.UninitializedMemory);
            CollectionsMarshal.AsSpan(list).CopyTo(array.AsSpan());
            return array;
        }
    }
}
