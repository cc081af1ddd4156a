using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs queued actions in order on one background thread, off Unity's main thread, so actions must
/// avoid main-thread-only Unity APIs.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.SingletonPersists, false, "", false, true)]
public class ThreadManager : UnitySingleton<ThreadManager>
{
    object threadLock = new object();
    private Thread thread;

    private List<System.Action> actions = new List<System.Action>();

    private void Start()
    {
        // A background thread, so it never keeps the process from exiting.
        thread = new Thread(RunThread);
        thread.IsBackground = true;
        thread?.Start();
    }

    private void OnDestroy()
    {
        if (thread != null && thread.IsAlive)
        {
            // .NET has no Thread.Abort: the interrupt ends RunThread at its next wait.
            thread.Interrupt();
        }
    }

    private void RunThread()
    {
        List<System.Action> newActions = new List<System.Action>();
        try
        {
            while (true)
            {
                lock (threadLock)
                {
                    if (actions.Count == 0)
                    {
                        // Wait releases the lock until Run pulses. The loop then takes everything
                        // queued so far.
                        Monitor.Wait(threadLock);
                    }

                    // The queue is copied under the lock and run after the lock is released, so Run
                    // never blocks on a slow action.
                    newActions.AddRange(actions);
                    actions.Clear();
                }

                // One failing action does not end the thread, nor stop the actions after it.
                foreach (System.Action action in newActions)
                {
                    try
                    {
                        action?.Invoke();
                    }
                    catch (System.Exception exception) when (exception is not ThreadInterruptedException)
                    {
                        Debug.LogException(exception);
                    }
                }

                newActions.Clear();
            }
        }
        catch (ThreadInterruptedException)
        {
        }
    }

    /// <summary>
    /// Outside play mode, or with no instance, the action is dropped and never runs.
    /// </summary>
    public static void Run(System.Action action)
    {
        if (!Application.isPlaying)
        {
            return; // Unity freaks out if we try to run an action while edit editing
        }

        if (ThreadManager.Instance)
        {
            ThreadManager manager = GetRawInstance();

            lock (manager.threadLock)
            {
                manager.actions.Add(action);
                Monitor.Pulse(manager.threadLock);
            }
        }
    }
}
