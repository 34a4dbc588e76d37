// Stand-in for UnityEngine.GameObject (part of the Unity stand-in, not the engine): components added with their
// [RequireComponent]s, activation with Awake/OnEnable/OnDisable, and lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(true);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { m_GameObject = this, name = name };
            m_Components.Add(transform);
            Host.components.Add(transform);
            foreach (var type in components) AddComponent(type);
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null) AddComponent(required);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            component.name = name;
            component.m_Order = type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).Cast<DefaultExecutionOrder>().FirstOrDefault()?.order ?? 0;
            m_Components.Add(component);
            Host.components.Add(component);
            component.Activate();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T GetComponent<T>() => m_Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(m_Components.OfType<T>());
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            Collect(transform, results, includeInactive);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(transform, results, includeInactive);
        }

        static void Collect<T>(Transform t, List<T> results, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            results.AddRange(t.gameObject.m_Components.OfType<T>());
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), results, includeInactive);
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// No activity check is made here, so a component on an inactive GameObject is returned
        /// too, while Unity's overload without includeInactive returns only components on active
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = Live();
            m_ActiveSelf = value;
            foreach (var c in before) if (!c.isLive) c.Deactivate();
            if (value) ForEachInHierarchy(c => c.Activate());
        }

        internal List<Component> Live()
        {
            var live = new List<Component>();
            ForEachInHierarchy(c => { if (c.isLive) live.Add(c); });
            return live;
        }

        internal void ForEachInHierarchy(Action<Component> action)
        {
            foreach (var c in m_Components.ToArray()) action(c);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.ForEachInHierarchy(action);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (var c in m_Components.ToArray()) c.Deactivate();
            foreach (var c in m_Components.ToArray())
            {
                if (c.m_Awoken) Messages.Send(c, "OnDestroy");
                c.m_Destroyed = true;
                Host.components.Remove(c);
            }
            transform.DetachFromParent();
            m_Destroyed = true;
        }

        // A clone copies each component's fields, then wakes the copies as AddComponent would.
        internal override Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = CloneInactive(parent, worldPositionStays);
            clone.name = name + "(Clone)";
            clone.ForEachInHierarchy(c => c.Activate());
            return clone;
        }

        GameObject CloneInactive(Transform parent, bool worldPositionStays)
        {
            var clone = (GameObject)ShallowCopy();
            clone.m_Components = new List<Component>();
            foreach (var c in m_Components)
            {
                var copy = (Component)c.ShallowCopy();
                copy.m_GameObject = clone;
                copy.m_Awoken = false;
                if (copy is Behaviour b) b.m_EnabledCalled = false;
                if (copy is MonoBehaviour m) m.m_Started = false;
                clone.m_Components.Add(copy);
                Host.components.Add(copy);
            }
            clone.transform = (Transform)clone.m_Components[0];
            clone.transform.ResetHierarchy();
            clone.transform.SetParent(parent, false);
            if (worldPositionStays || parent == null)
            {
                clone.transform.position = transform.position;
                clone.transform.rotation = transform.rotation;
            }
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.CloneInactive(clone.transform, false);
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool m_Valid;
        internal Scene(bool valid) { m_Valid = valid; }
        public bool IsValid() => m_Valid;
        public bool isLoaded => m_Valid;
    }
}
