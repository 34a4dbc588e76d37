// Stand-in for Unity.IO.LowLevel.Unsafe: part of the Unity stand-in, not the real package.
namespace Unity.IO.LowLevel.Unsafe
{
    // Keeps the namespace resolvable for `using Unity.IO.LowLevel.Unsafe;`; src uses none of its types.
    internal static class NamespaceAnchor
    {
    }
}
