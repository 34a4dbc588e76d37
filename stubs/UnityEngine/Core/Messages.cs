// Part of the Unity stand-in (not the engine): calls a script's message methods (Awake, OnEnable, Update...)
// by name, private or public, the most derived declaration first, as Unity does.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Cache = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            return s_Cache.GetOrAdd((type, message), key =>
            {
                for (var t = key.Item1; t != null && t != typeof(Object); t = t.BaseType)
                {
                    var method = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method != null) return method;
                }
                return null;
            });
        }

        internal static object Send(Object target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return null;
            }
        }

        // In edit mode only [ExecuteAlways]/[ExecuteInEditMode] scripts receive messages.
        internal static bool Runs(Object target)
        {
            if (Application.isPlaying) return true;
            var type = target.GetType();
            return type.IsDefined(typeof(ExecuteAlways), true) || type.IsDefined(typeof(ExecuteInEditMode), true);
        }
    }
}
