// Stand-in for Unity.Collections.LowLevel.Unsafe: part of the Unity stand-in, not the real package.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        struct AlignOfHelper<T> where T : struct
        {
            public byte Dummy;
            public T Data;
        }

        // Every buffer of the stand-in comes from here and goes back through Free.
        public static void* Malloc(long size, int alignment, Allocator allocator)
        {
            // The allocator is ignored and every block comes from the native heap. Temp blocks are
            // therefore not reclaimed at frame end as in Unity; they stay until Free is called.
            return NativeMemory.AlignedAlloc((nuint)Math.Max(size, 1), (nuint)Math.Max(alignment, 1));
        }

        public static void Free(void* memory, Allocator allocator)
        {
            NativeMemory.AlignedFree(memory);
        }

        public static int AlignOf<T>() where T : struct
        {
            return System.Runtime.CompilerServices.Unsafe.SizeOf<AlignOfHelper<T>>() - System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        }
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
        {
            return new NativeArray<T>(dataPointer, length, allocator);
        }

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct
        {
            return nativeArray.Buffer;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute
    {
    }
}
