// Stand-in for Unity.Burst and Unity.Burst.Intrinsics: part of the Unity stand-in, not the real package.
using System;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    /// <summary>
    /// Unity's FloatMode also has Strict and Deterministic, which this stub leaves out.
    /// </summary>
    public enum FloatMode
    {
        Default = 0,
        Fast = 3
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public FloatMode FloatMode { get; set; }
    }
}

namespace Unity.Burst.Intrinsics
{
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    public struct v64
    {
        [FieldOffset(0)] public ushort UShort0;
        [FieldOffset(2)] public ushort UShort1;
        [FieldOffset(4)] public ushort UShort2;
        [FieldOffset(6)] public ushort UShort3;

        public v64(ushort a, ushort b, ushort c, ushort d)
        {
            UShort0 = a;
            UShort1 = b;
            UShort2 = c;
            UShort3 = d;
        }
    }
}
