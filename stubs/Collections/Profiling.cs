// Stand-in for Unity.Profiling and UnityEngine.Profiling: part of the Unity stand-in, not the real package. All no-ops.
using System;

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte
    {
        Count = 3
    }

    public struct ProfilerCategory
    {
        public ProfilerCategory(string categoryName)
        {
        }
    }

    public struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }

        /// <summary>
        /// Records nothing here, whereas Unity's marker times the enclosed scope.
        /// </summary>
        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    public struct ProfilerCounter<T> where T : unmanaged
    {
        public ProfilerCounter(ProfilerCategory category, string name, ProfilerMarkerDataUnit dataUnit)
        {
        }
    }
}

namespace UnityEngine.Profiling
{
    // Keeps the namespace resolvable for `using UnityEngine.Profiling;`; src uses none of its types.
    internal static class NamespaceAnchor
    {
    }
}
