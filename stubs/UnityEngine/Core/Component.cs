// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (part of the Unity stand-in, not the engine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal int m_Order;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => results.AddRange(m_GameObject.GetComponentsInChildren<T>());
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal virtual bool isLive => !m_Destroyed && m_GameObject.activeInHierarchy;

        // Awake once the object is live, then OnEnable where the component is enabled.
        internal void Activate()
        {
            if (!isLive || !Messages.Runs(this)) return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                Messages.Send(this, "Awake");
                if (!isLive) return;
            }
            if (this is Behaviour b && b.enabled && !b.m_EnabledCalled)
            {
                b.m_EnabledCalled = true;
                Messages.Send(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (this is Behaviour b && b.m_EnabledCalled)
            {
                b.m_EnabledCalled = false;
                Messages.Send(this, "OnDisable");
            }
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, while Unity refuses and
            // logs an error.
            if (this is Transform)
            {
                Object.DestroyImmediate(m_GameObject);
                return;
            }
            Deactivate();
            if (m_Awoken) Messages.Send(this, "OnDestroy");
            base.DestroyNow();
            m_GameObject.m_Components.Remove(this);
            Host.components.Remove(this);
        }

        internal override Object CloneObject(Transform parent, bool worldPositionStays)
        {
            var clone = (GameObject)m_GameObject.CloneObject(parent, worldPositionStays);
            return clone.m_Components[m_GameObject.m_Components.IndexOf(this)];
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_EnabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (value) Activate();
                else Deactivate();
            }
        }

        public bool isActiveAndEnabled => m_Enabled && isLive;
    }

    public class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal object waitingOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Host.StepCoroutine(coroutine);
            if (coroutine.stack.Count > 0) Host.coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine) => coroutine?.stack.Clear();
        public void StopAllCoroutines() => Host.coroutines.ForEach(c => { if (c.owner == this) c.stack.Clear(); });

        public static void print(object message) => Debug.Log(message);
    }
}
