// Part of the Unity stand-in (not the engine): spans over NativeArrays and pinned byte buffers, shared by the
// GPU resource stand-ins of this folder.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace UnityEngine
{
    internal static unsafe class NativeSpan
    {
        public static Span<T> Of<T>(NativeArray<T> array) where T : struct
        {
            return array.IsCreated ? new Span<T>(NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(array), array.Length) : Span<T>.Empty;
        }

        public static Span<byte> Bytes<T>(NativeArray<T> array) where T : struct => MemoryMarshal.AsBytes(Of(array));

        // Pinned for its whole life, so views handed out stay valid while the owner keeps the array.
        public static byte[] Pinned(int size) => GC.AllocateArray<byte>(size, pinned: true);

        public static NativeArray<T> View<T>(byte[] pinned, int offset, int byteCount) where T : struct
        {
            byte* start = (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(pinned)) + offset;
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(start, byteCount / Unsafe.SizeOf<T>(), Allocator.None);
        }
    }
}
