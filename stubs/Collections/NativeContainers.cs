// Stand-in for Unity.Collections (NativeQueue, NativeBitArray, NativeSlice): part of the Unity stand-in, not the real package.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    // Copies share one managed queue.
    public struct NativeQueue<T> : IDisposable where T : unmanaged
    {
        Queue<T> m_Queue;

        /// <summary>
        /// The allocator is ignored; the queue lives in managed memory.
        /// </summary>
        public NativeQueue(Allocator allocator)
        {
            m_Queue = new Queue<T>();
        }

        public bool IsCreated => m_Queue != null;

        /// <summary>
        /// Only this copy's reference is cleared, so other copies keep using the queue, whereas
        /// Unity's Dispose frees it for all of them.
        /// </summary>
        public void Dispose() => m_Queue = null;

        public void Enqueue(T value) => m_Queue.Enqueue(value);

        public bool TryDequeue(out T item) => m_Queue.TryDequeue(out item);
    }

    // Copies share one unmanaged buffer of 64-bit words.
    public unsafe struct NativeBitArray : IDisposable
    {
        ulong* m_Words;
        int m_WordCount;
        Allocator m_Allocator;

        public NativeBitArray(int numBits, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_WordCount = (numBits + 63) / 64;
            m_Allocator = allocator;
            m_Words = (ulong*)UnsafeUtility.Malloc((long)m_WordCount * sizeof(ulong), sizeof(ulong), allocator);
            if (options == NativeArrayOptions.ClearMemory)
            {
                Clear();
            }
        }

        public bool IsCreated => m_Words != null;

        public void Dispose()
        {
            if (m_Words != null)
            {
                UnsafeUtility.Free(m_Words, m_Allocator);
            }
            m_Words = null;
        }

        public void Clear() => NativeMemory.Clear(m_Words, (nuint)(m_WordCount * sizeof(ulong)));

        public bool IsSet(int pos) => (m_Words[pos >> 6] & (1ul << (pos & 63))) != 0;

        public void Set(int pos, bool value)
        {
            ulong mask = 1ul << (pos & 63);
            if (value)
            {
                m_Words[pos >> 6] |= mask;
            }
            else
            {
                m_Words[pos >> 6] &= ~mask;
            }
        }
    }

    // A window onto a NativeArray's memory.
    public unsafe struct NativeSlice<T> where T : struct
    {
        byte* m_Buffer;
        int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            m_Buffer = (byte*)array.Buffer + (long)start * Unsafe.SizeOf<T>();
            m_Length = length;
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get => Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index);
            set => Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index) = value;
        }
    }
}
