// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (the engine is not here): a component's
// object and transform, enabled with OnEnable/OnDisable, and MonoBehaviour's coroutines; the messages
// (Awake, Start, Update...) are found by reflection and called by the frame loop in StandIn/Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Component : Object
    {
        // The object a component is being created for: read by the constructor, so that it is known in Awake.
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;

        public Component()
        {
            m_GameObject = s_Constructing;
            s_Constructing = null;
        }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInParent(includeInactive, results);
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value);
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy)
                {
                    if (value)
                        mb.Activate();
                    else
                        mb.Deactivate(false);
                }
            }
        }

        public bool isActiveAndEnabled => this is MonoBehaviour mb ? mb.m_EnabledState : m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_EnabledState;
        internal bool m_Started;
        internal bool m_StartQueued;
        internal int m_Sequence;
        internal Messages m_Messages;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        // Called when the object becomes active in the hierarchy or the behaviour is enabled: Awake once, then OnEnable.
        internal void Activate()
        {
            if (m_Destroyed || Engine.DeferActivation(this))
                return;
            Messages msg = m_Messages ??= Messages.For(GetType());
            if (!m_Awoken)
            {
                m_Awoken = true;
                Messages.Call(msg.Awake, this, null);
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
                    return;
            }
            if (m_Enabled && !m_EnabledState)
            {
                m_EnabledState = true;
                Messages.Call(msg.OnEnable, this, null);
                if (!m_Started && !m_StartQueued && m_EnabledState)
                    Engine.QueueStart(this);
            }
        }

        internal void Deactivate(bool objectDeactivated)
        {
            if (objectDeactivated)
                StopAllCoroutines();
            if (!m_EnabledState)
                return;
            m_EnabledState = false;
            Messages.Call((m_Messages ??= Messages.For(GetType())).OnDisable, this, null);
        }

        /// <summary>
        /// Only the IEnumerator overload exists here; Unity can also start a coroutine by the name
        /// of its method.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

        /// <summary>
        /// Only the Coroutine overload exists here; Unity can also stop a coroutine given its
        /// IEnumerator or its method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this)
                routine.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
                c.Stop();
        }
    }
}
