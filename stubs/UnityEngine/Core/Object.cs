// Stand-in for UnityEngine.Object (part of the Unity stand-in, not the engine): identity, naming,
// destruction (a destroyed object compares equal to null) and cloning.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int s_NextInstanceId;
        int m_InstanceId = ++s_NextInstanceId;
        internal bool m_Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceId;
        /// <summary>
        /// Gives only the name, while Unity's ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;

        // Destroy waits for the end of the running frame, as in Unity; outside a frame it is immediate.
        public static void Destroy(Object obj, float t = 0f)
        {
            // The delay t is ignored, so the object goes at frame end or at once, while Unity
            // waits t seconds first.
            if (IsNull(obj)) return;
            if (Host.inFrame) Host.pendingDestroys.Add(obj);
            else obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            // allowDestroyingAssets is ignored here, while Unity refuses to destroy an asset
            // unless it is true.
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => m_Destroyed = true;

        /// <summary>
        /// Empty body: nothing here unloads scenes, while Unity keeps the target alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceId = ++s_NextInstanceId;
            return copy;
        }

        internal virtual Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = ShallowCopy();
            clone.name = name + "(Clone)";
            return clone;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)original.CloneObject(parent, worldPositionStays);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var component in Host.components)
            {
                if (component is T t && !component.m_Destroyed && component.gameObject.activeInHierarchy && (!(component is Behaviour b) || b.enabled))
                    found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Send(instance, "Awake");
            Messages.Send(instance, "OnEnable");
            return instance;
        }

        internal override void DestroyNow()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }
}
