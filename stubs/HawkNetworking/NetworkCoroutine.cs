// Stand-in for HawkNetworking.NetworkCoroutine, MainThreadManager and UpdateMode (the maker's networking library is
// not here). NetworkCoroutine is a component kept across scene loads that runs coroutines for objects that may go
// away, offers waits for network objects, and runs the actions queued with MainThreadManager.Run (from any thread)
// in its Update, LateUpdate or FixedUpdate.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    public enum UpdateMode
    {
        PreUpdate,
        Update,
        LateUpdate,
        Fixed,
        /// <summary>In an Update at least 0.1 s (unscaled) after being queued.</summary>
        SLEEP_100
    }

    public class NetworkCoroutine : MonoBehaviour
    {
        private static NetworkCoroutine instance;

        public static NetworkCoroutine Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject go = new GameObject("NetworkCoroutine");
                    instance = go.AddComponent<NetworkCoroutine>();
                    DontDestroyOnLoad(go);
                }
                return instance;
            }
        }

        public static bool InstanceExists => instance != null;

        public static void TouchInstance()
        {
            _ = Instance;
        }

        /// <summary>Waits until a network object with this id exists here, then calls <paramref name="onAvaliable"/> with
        /// its behaviour.</summary>
        public static IEnumerator WaitUntillNetworkObjectAvaliable(uint networkId, Action<HawkNetworkBehaviour> onAvaliable)
        {
            return WaitUntillNetworkObjectAvaliable<HawkNetworkBehaviour>(networkId, onAvaliable);
        }

        /// <summary>As above, with the behaviour as <typeparamref name="T"/> (null if it is another type).</summary>
        public static IEnumerator WaitUntillNetworkObjectAvaliable<T>(uint networkId, Action<T> onAvaliable) where T : HawkNetworkBehaviour
        {
            HawkNetworkBehaviour behaviour;
            while ((behaviour = Find(networkId)) == null)
            {
                yield return null;
            }
            onAvaliable?.Invoke(behaviour as T);
        }

        /// <summary>Waits until a network object with this id exists here.</summary>
        public static IEnumerator WaitUntillNetworkObjectAvaliable(uint networkId)
        {
            while (Find(networkId) == null)
            {
                yield return null;
            }
        }

        /// <summary>Waits <paramref name="seconds"/> (scaled time), then calls <paramref name="action"/>.</summary>
        public static IEnumerator Wait(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action?.Invoke();
        }

        private static HawkNetworkBehaviour Find(uint networkId)
        {
            return HawkNetworkManager.InstanceExists ? HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkId) : null;
        }

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
                MainThreadManager.Clear();
            }
        }

        private void Update()
        {
            MainThreadManager.RunQueued(UpdateMode.PreUpdate);
            MainThreadManager.RunQueued(UpdateMode.Update);
            MainThreadManager.RunQueued(UpdateMode.SLEEP_100);
        }

        private void LateUpdate() => MainThreadManager.RunQueued(UpdateMode.LateUpdate);

        private void FixedUpdate() => MainThreadManager.RunQueued(UpdateMode.Fixed);
    }

    public static class MainThreadManager
    {
        private struct Queued
        {
            public Action action;
            public UpdateMode mode;
            public float readyTime;
        }

        private static readonly List<Queued> queue = new List<Queued>();

        /// <summary>Queues <paramref name="action"/> for the main thread's next <paramref name="mode"/> step (run by
        /// NetworkCoroutine); with <paramref name="bAllowDuplicates"/> false it is not queued again while already waiting.</summary>
        public static void Run(Action action, UpdateMode mode = UpdateMode.Update, bool bAllowDuplicates = true)
        {
            if (action == null)
            {
                return;
            }
            lock (queue)
            {
                if (!bAllowDuplicates && queue.Exists(q => q.mode == mode && q.action == action))
                {
                    return;
                }
                queue.Add(new Queued { action = action, mode = mode, readyTime = float.NaN });
            }
        }

        internal static void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }

        internal static void RunQueued(UpdateMode mode)
        {
            List<Action> ready = new List<Action>();
            lock (queue)
            {
                float now = Time.unscaledTime;
                for (int i = 0; i < queue.Count; i++)
                {
                    Queued q = queue[i];
                    if (q.mode != mode)
                    {
                        continue;
                    }
                    if (mode == UpdateMode.SLEEP_100)
                    {
                        if (float.IsNaN(q.readyTime))
                        {
                            q.readyTime = now + 0.1f;
                            queue[i] = q;
                        }
                        if (now < q.readyTime)
                        {
                            continue;
                        }
                    }
                    ready.Add(q.action);
                    queue.RemoveAt(i--);
                }
            }
            foreach (Action action in ready)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogError("MainThreadManager: a queued action threw: " + e);
                }
            }
        }
    }
}
