// Stand-in for UnityEngine.ComputeBuffer and ComputeBufferType (part of the Unity stand-in, not the engine): the
// buffer is count * stride bytes of CPU memory; GetData returns what SetData wrote. No shader ever runs, so an
// append buffer's counter only changes through SetCounterValue, and CopyCount copies that value.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    [Flags]
    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1,
        Append = 2,
        Counter = 4,
        Structured = 16,
        IndirectArguments = 256
    }

    public sealed class ComputeBuffer : IDisposable
    {
        byte[] m_Data;
        uint m_Counter;

        public ComputeBuffer(int count, int stride)
            : this(count, stride, ComputeBufferType.Default)
        {
        }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0 || stride % 4 != 0 || stride > 2048)
            {
                throw new ArgumentException("Invalid stride; must be a positive multiple of 4 and at most 2048", nameof(stride));
            }
            this.count = count;
            this.stride = stride;
            m_Data = new byte[(long)count * stride];
        }

        public int count { get; }

        public int stride { get; }

        public bool IsValid() => m_Data != null;

        public void Release() => m_Data = null;

        public void Dispose() => Release();

        public void SetData<T>(T[] data) where T : struct => Write(MemoryMarshal.AsBytes(data.AsSpan()));

        public void SetData<T>(NativeArray<T> data) where T : struct => Write(NativeSpan.Bytes(data));

        public void GetData<T>(T[] data) where T : struct
        {
            var target = MemoryMarshal.AsBytes(data.AsSpan());
            if (target.Length > Live.Length) throw new ArgumentException($"GetData: reading {target.Length} bytes from a compute buffer of {Live.Length} bytes is not possible.");
            Live.AsSpan(0, target.Length).CopyTo(target);
        }

        public void SetCounterValue(uint counterValue) => m_Counter = counterValue;

        // Writes the counter of src, as a uint, at dstOffsetBytes in dst.
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes)
        {
            BitConverter.TryWriteBytes(dst.Live.AsSpan(dstOffsetBytes, sizeof(uint)), src.m_Counter);
        }

        byte[] Live => m_Data ?? throw new InvalidOperationException("The compute buffer has been released.");

        void Write(ReadOnlySpan<byte> source)
        {
            if (source.Length > Live.Length) throw new ArgumentException($"SetData: writing {source.Length} bytes to a compute buffer of {Live.Length} bytes is not possible.");
            source.CopyTo(Live);
        }
    }
}
