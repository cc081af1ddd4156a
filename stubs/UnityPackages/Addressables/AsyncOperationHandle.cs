// Stand-in for UnityEngine.ResourceManagement (Addressables package): an AsyncOperationHandle<T> is a copyable view of
// one operation; here every operation is done when it is made (Succeeded with its Result, or Failed), and a Completed
// callback added afterwards runs at once.
using System;
using UnityEngine;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class OperationState
    {
        public object Result;
        public AsyncOperationStatus Status;
        public Exception Exception;
        public bool Released;
    }

    public partial struct AsyncOperationHandle<TObject>
    {
        internal readonly OperationState m_State;

        internal AsyncOperationHandle(OperationState state)
        {
            m_State = state;
        }

        internal static AsyncOperationHandle<TObject> Succeeded(TObject result) => new AsyncOperationHandle<TObject>(new OperationState { Result = result, Status = AsyncOperationStatus.Succeeded });

        internal static AsyncOperationHandle<TObject> Failed(Exception exception) => new AsyncOperationHandle<TObject>(new OperationState { Status = AsyncOperationStatus.Failed, Exception = exception });

        private OperationState State
        {
            get
            {
                if (!IsValid())
                {
                    throw new Exception("Attempting to use an invalid operation handle");
                }
                return m_State;
            }
        }

        public bool IsValid() => m_State != null && !m_State.Released;
        public AsyncOperationStatus Status => State.Status;
        public TObject Result => State.Result is TObject result ? result : default;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (value == null)
                {
                    return;
                }
                OperationState state = State;
                if (state.Status != AsyncOperationStatus.None)
                {
                    try
                    {
                        value(this);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            // Removing a callback does nothing here, because callbacks run at once when added and
            // are never stored. The package removes a callback that is still pending.
            remove
            {
            }
        }
    }
}
