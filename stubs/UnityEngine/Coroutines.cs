// Stand-in for UnityEngine's yield instructions (Coroutine, WaitForSeconds, WaitForSecondsRealtime, WaitForFixedUpdate,
// WaitForEndOfFrame, WaitUntil, CustomYieldInstruction, AsyncOperation, ResourceRequest): the frame loop
// in StandIn/Engine.cs resumes each coroutine when what it yielded says so.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal object m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal List<Coroutine> m_Waiters;

        internal Coroutine() { }

        internal void Stop()
        {
            if (m_Done)
                return;
            m_Done = true;
            m_Owner?.m_Coroutines.Remove(this);
            if (m_Waiters != null)
            {
                foreach (Coroutine waiter in m_Waiters)
                    Engine.Advance(waiter);
                m_Waiters = null;
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0)
                    m_Until = Time.s_RealTime + waitTime;
                if (Time.s_RealTime < m_Until)
                    return true;
                m_Until = -1;
                return false;
            }
        }

        public override void Reset() => m_Until = -1;
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    // An operation that the frame loop completes at the start of a later frame (scene loads, Resources.LoadAsync).
    public partial class AsyncOperation : YieldInstruction
    {
        internal Action m_Complete;
        internal bool m_Done;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_Done;
        /// <summary>
        /// Fixed at 0.9 until done in this stub; Unity's value rises from 0 as the load proceeds
        /// and holds at 0.9 while allowSceneActivation is false.
        /// </summary>
        public float progress => m_Done ? 1f : 0.9f;
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_Done)
                    value?.Invoke(this);
                else
                    m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        // Runs the operation's work and marks it done; false while it is held back (allowSceneActivation false).
        internal bool TryComplete()
        {
            if (m_Done)
                return true;
            if (!allowSceneActivation)
                return false;
            m_Done = true;
            m_Complete?.Invoke();
            try
            {
                m_Completed?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }
    }

    public partial class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }
}
