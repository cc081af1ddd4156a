// Stand-in for UnityEngine.Events (the engine is not here): UnityEvent and UnityEvent<T0, T1> with real listeners
// added in code (AddListener/RemoveAllListeners) called in order by Invoke. A UnityEvent also keeps
// the persistent (inspector) listeners that the start's prefabs are given (UnityEditor.Events.UnityEventTools): a
// target object and the name of its method without parameters, serialized with the event (so a copied prefab calls
// its own copy of the target) and called before the listeners added in code; one whose target is destroyed is skipped.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [NonSerialized] List<Delegate> m_Listeners;

        internal void Add(Delegate call)
        {
            if (call != null)
                (m_Listeners ??= new List<Delegate>()).Add(call);
        }

        // A copy, so that a listener may add or remove listeners while the event runs.
        internal Delegate[] Listeners => m_Listeners == null ? Array.Empty<Delegate>() : m_Listeners.ToArray();

        public void RemoveAllListeners() => m_Listeners?.Clear();

        List<PersistentCall> m_PersistentCalls;

        internal void AddPersistent(Object target, string methodName) =>
            (m_PersistentCalls ??= new List<PersistentCall>()).Add(new PersistentCall { target = target, methodName = methodName });

        internal void InvokePersistent()
        {
            if (m_PersistentCalls == null)
                return;
            foreach (PersistentCall call in m_PersistentCalls.ToArray())
            {
                if (call.target == null)
                    continue;
                System.Reflection.MethodInfo method = call.target.GetType().GetMethod(call.methodName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                method?.Invoke(call.target, null);
            }
        }

        [Serializable]
        sealed class PersistentCall
        {
            public Object target;
            public string methodName;
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke()
        {
            InvokePersistent();
            foreach (Delegate d in Listeners)
                ((UnityAction)d)();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Listeners)
                ((UnityAction<T0>)d)(arg0);
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Listeners)
                ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }
}
