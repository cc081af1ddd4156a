// The engine's frame loop and object registry (the engine is not here), driven by start/ and the tests: Step runs
// frames in Unity's order (fixed steps of Time.fixedDeltaTime as time accumulates, Start, Update, coroutines,
// NavMesh agents, LateUpdate, end of frame, then the destroys that came due); Reset clears everything for the next test; AddResource and
// AddScene stand for the assets and scene files (what Resources/Addressables load, what a scene holds when it loads).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>
        /// Every frame is given this fixed length, unlike Unity, where a frame's length follows the
        /// real time it took. Step(60) therefore always covers one second of game time.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_Assets = new List<Object>();
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double time)> s_DestroyQueue = new List<(Object, double)>();
        static readonly List<AsyncOperation> s_Operations = new List<AsyncOperation>();
        static readonly Dictionary<string, Object> s_Resources = new Dictionary<string, Object>();
        static readonly Dictionary<string, Action> s_SceneContents = new Dictionary<string, Action>();
        static int s_Sequence;
        static bool s_SortDirty, s_Compact;

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Other stand-ins clear their own state here when the engine is reset.</summary>
        internal static event Action Resetting;

        /// <summary>Runs this many frames: fixed steps of 0.02 s and frames of 1/60 s, advancing Time.</summary>
        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                Frame();
        }

        static void Frame()
        {
            Time.BeginFrame(FrameTime);
            CompleteOperations();
            while (Time.NextFixedStep())
            {
                FlushStarts();
                CallAll(m => m.FixedUpdate);
                ResumeCoroutines(typeof(WaitForFixedUpdate));
                Time.EndFixedStep();
                ProcessDestroys();
            }
            FlushStarts();
            CallAll(m => m.Update);
            ResumeCoroutines(null);
            AI.NavMeshAgent.StepAgents(Time.deltaTime);
            ProcessDestroys();
            FlushStarts();
            CallAll(m => m.LateUpdate);
            ProcessDestroys();
            // Unity resumes WaitForEndOfFrame after the frame is rendered. Here nothing is
            // rendered, so these coroutines resume right after LateUpdate and the destroys that
            // follow it.
            ResumeCoroutines(typeof(WaitForEndOfFrame));
            ProcessDestroys();
        }

        /// <summary>Destroys every object and clears every registry, for the next test. Objects made while others are
        /// destroyed (a singleton looked up from OnDestroy) are destroyed in a further pass.</summary>
        public static void Reset()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                GameObject[] roots = s_GameObjects.FindAll(go => !go.m_Destroyed && go.m_Transform.m_Parent == null).ToArray();
                if (roots.Length == 0)
                    break;
                foreach (GameObject go in roots)
                {
                    if (!go.m_Destroyed && go.m_Transform.m_Parent == null)
                        DestroyNow(go);
                }
            }
            foreach (Object asset in s_Assets.ToArray())
                DestroyNow(asset);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Assets.Clear();
            s_StartQueue.Clear();
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            s_Operations.Clear();
            s_Resources.Clear();
            s_SceneContents.Clear();
            s_SortDirty = s_Compact = false;
            QuitRequested = false;
            Time.ResetTime();
            SceneManager.ResetScenes();
            PlayerPrefs.ClearCache();
            Input.ResetState();
            Resetting?.Invoke();
        }

        /// <summary>Registers what Resources.Load and Addressables return for this path. A GameObject so
        /// registered becomes a prefab: out of the scene, inactive in the hierarchy, found by no search.</summary>
        public static void AddResource(string path, Object asset)
        {
            if (asset is GameObject go && !go.m_IsAsset)
            {
                bool wasActive = go.activeInHierarchy;
                go.m_Transform.Attach(null);
                go.m_IsAsset = true;
                go.m_Scene = 0;
                if (wasActive)
                    HierarchyActivation(go, false);
            }
            else if (!(asset is GameObject) && !(asset is Component) && !s_Assets.Contains(asset))
            {
                s_Assets.Add(asset);
            }
            s_Resources[Normalize(path)] = asset;
        }

        /// <summary>Registers what the scene of this name holds (there are no scene files): build runs each time
        /// the scene loads, with that scene taking the objects it creates, before the load's events; the objects wake
        /// once it has run, in script execution order.</summary>
        public static void AddScene(string sceneName, Action build) => s_SceneContents[sceneName] = build;

        internal static Action GetSceneContent(string sceneName) =>
            s_SceneContents.TryGetValue(sceneName, out Action build) ? build : null;

        // While a scene's content is built its behaviours wait here; then they wake (Awake and OnEnable) in script
        // execution order, as the objects of a loading scene do.
        static List<MonoBehaviour> s_Deferred;

        internal static bool DeferActivation(MonoBehaviour mb)
        {
            if (s_Deferred == null)
                return false;
            s_Deferred.Add(mb);
            return true;
        }

        internal static void BuildScene(Action build)
        {
            var deferred = s_Deferred = new List<MonoBehaviour>();
            try
            {
                build();
            }
            finally
            {
                s_Deferred = null;
            }
            deferred.Sort(ByOrder);
            foreach (MonoBehaviour mb in deferred)
            {
                if (!mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                    mb.Activate();
            }
        }

        static string Normalize(string path)
        {
            path = path.Replace('\\', '/').Trim('/');
            int dot = path.LastIndexOf('.');
            return dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path;
        }

        internal static Object GetResource(string path) =>
            s_Resources.TryGetValue(Normalize(path), out Object asset) && !Object.IsNull(asset) ? asset : null;

        // ---- registry ----

        internal static void Register(GameObject go) => s_GameObjects.Add(go);

        internal static void RegisterAsset(Object asset) => s_Assets.Add(asset);

        internal static Component CreateComponent(GameObject go, Type type)
        {
            Component c;
            Component.s_Constructing = go;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            finally
            {
                Component.s_Constructing = null;
            }
            c.m_GameObject = go;
            Cloner.FillSerializedDefaults(c);
            go.m_Components.Add(c);
            if (c is Transform t)
                go.m_Transform = t;
            if (c is MonoBehaviour mb)
            {
                mb.m_Sequence = ++s_Sequence;
                mb.m_Messages = Messages.For(type);
                if (s_Behaviours.Count > 0 && s_Behaviours[s_Behaviours.Count - 1].m_Messages.Order > mb.m_Messages.Order)
                    s_SortDirty = true;
                s_Behaviours.Add(mb);
            }
            return c;
        }

        // The live scene objects (prefabs registered as resources are not in a scene), in creation order.
        internal static IEnumerable<GameObject> GameObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && !go.m_Transform.root.m_GameObject.m_IsAsset)
                    yield return go;
            }
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive, bool firstOnly)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy)
                    continue;
                if (type.IsInstanceOfType(go))
                    found.Add(go);
                foreach (Component c in go.m_Components)
                {
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed)
                        found.Add(c);
                }
                if (firstOnly && found.Count > 0)
                    return found;
            }
            foreach (Object asset in s_Assets)
            {
                if (type.IsInstanceOfType(asset) && !asset.m_Destroyed)
                    found.Add(asset);
            }
            return found;
        }

        // ---- activation and messages ----

        internal static void HierarchyActivation(GameObject go, bool active)
        {
            if (active)
                ActivateTree(go);
            else
                DeactivateTree(go);
        }

        static void ActivateTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && go.activeInHierarchy)
                    mb.Activate();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (child.m_GameObject.activeInHierarchy)
                    ActivateTree(child.m_GameObject);
            }
        }

        static void DeactivateTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb)
                    mb.Deactivate(true);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf)
                    DeactivateTree(child.m_GameObject);
            }
        }

        internal static void QueueStart(MonoBehaviour mb)
        {
            mb.m_StartQueued = true;
            s_StartQueue.Add(mb);
        }

        /// <summary>
        /// Behaviours with the same execution order run in creation order here, through m_Sequence.
        /// Unity makes no promise about the order among them.
        /// </summary>
        static int ByOrder(MonoBehaviour a, MonoBehaviour b)
        {
            int c = a.m_Messages.Order.CompareTo(b.m_Messages.Order);
            return c != 0 ? c : a.m_Sequence.CompareTo(b.m_Sequence);
        }

        static void FlushStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                Array.Sort(batch, ByOrder);
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || mb.m_Started || !mb.m_EnabledState)
                        continue;
                    mb.m_Started = true;
                    if (Messages.Call(mb.m_Messages.Start, mb, null) is IEnumerator routine && mb.m_GameObject.activeInHierarchy)
                        StartCoroutine(mb, routine);
                }
            }
        }

        static void CallAll(Func<Messages, System.Reflection.MethodInfo> pick)
        {
            if (s_Compact)
            {
                s_Behaviours.RemoveAll(mb => mb.m_Destroyed);
                s_GameObjects.RemoveAll(go => go.m_Destroyed);
                s_Compact = false;
            }
            if (s_SortDirty)
            {
                s_Behaviours.Sort(ByOrder);
                s_SortDirty = false;
            }
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                System.Reflection.MethodInfo m = pick(mb.m_Messages);
                if (m != null && mb.m_EnabledState && mb.m_Started && !mb.m_Destroyed)
                    Messages.Call(m, mb, null);
            }
        }

        internal static void SendApplicationQuit()
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Destroyed && mb.m_Awoken && !mb.m_GameObject.m_Transform.root.m_GameObject.m_IsAsset)
                    Messages.Call(mb.m_Messages.OnApplicationQuit, mb, null);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        internal static void Advance(Coroutine c)
        {
            c.m_Wait = null;
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.Stop();
                    return;
                }
                if (c.m_Done)
                    return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0)
                    {
                        c.Stop();
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                if (yielded is Coroutine other)
                {
                    if (other.m_Done || other == c)
                        continue;
                    (other.m_Waiters ??= new List<Coroutine>()).Add(c);
                }
                c.m_Wait = yielded;
                c.m_WaitFrame = Time.frameCount;
                if (yielded is WaitForSeconds w)
                    c.m_WaitUntil = Time.s_Time + w.m_Seconds;
                return;
            }
        }

        // Resumes the coroutines waiting for this point of the frame: WaitForFixedUpdate, WaitForEndOfFrame, or
        // (point null) the rest: a frame, WaitForSeconds, an AsyncOperation.
        static void ResumeCoroutines(Type point)
        {
            s_Coroutines.RemoveAll(c => c.m_Done);
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                object w = c.m_Wait;
                if (c.m_Done || w is Coroutine)
                    continue;
                bool ready;
                if (point != null)
                    ready = w != null && w.GetType() == point;
                else if (w is WaitForFixedUpdate || w is WaitForEndOfFrame || c.m_WaitFrame >= Time.frameCount)
                    ready = false;
                else if (w is WaitForSeconds)
                    ready = Time.s_Time + 1e-9 >= c.m_WaitUntil;
                else if (w is AsyncOperation op)
                    ready = op.isDone;
                else
                    ready = true;
                if (ready)
                    Advance(c);
            }
        }

        // ---- asynchronous operations ----

        internal static void AddOperation(AsyncOperation op) => s_Operations.Add(op);

        static void CompleteOperations()
        {
            // In order: an operation held back (allowSceneActivation false) holds back the ones after it, as in Unity.
            while (s_Operations.Count > 0 && s_Operations[0].TryComplete())
                s_Operations.RemoveAt(0);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float t) => s_DestroyQueue.Add((obj, t > 0f ? Time.s_Time + t : double.MinValue));

        static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100 && s_DestroyQueue.Count > 0; guard++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_DestroyQueue.Count; i++)
                {
                    if (s_DestroyQueue[i].time <= Time.s_Time + 1e-9)
                    {
                        due.Add(s_DestroyQueue[i].obj);
                        s_DestroyQueue.RemoveAt(i--);
                    }
                }
                if (due.Count == 0)
                    return;
                foreach (Object obj in due)
                    DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj) || obj.m_Destroying)
                return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.m_Destroying = true;
                    if (c is MonoBehaviour mb)
                        EndBehaviour(mb);
                    c.m_Destroyed = true;
                    c.m_GameObject?.m_Components.Remove(c);
                    s_Compact = true;
                    break;
                case ScriptableObject so:
                    so.m_Destroying = true;
                    so.Disable();
                    Messages.Call(Messages.For(so.GetType()).OnDestroy, so, null);
                    so.m_Destroyed = true;
                    s_Assets.Remove(so);
                    break;
                default:
                    obj.m_Destroyed = true;
                    s_Assets.Remove(obj);
                    break;
            }
        }

        static void EndBehaviour(MonoBehaviour mb)
        {
            mb.Deactivate(true);
            if (mb.m_Awoken)
                Messages.Call(mb.m_Messages.OnDestroy, mb, null);
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
                g.m_Destroying = true;
            if (go.activeInHierarchy)
                DeactivateTree(go);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    c.m_Destroying = true;
                    if (c is MonoBehaviour mb)
                        EndBehaviour(mb);
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components)
                    c.m_Destroyed = true;
                g.m_Destroyed = true;
            }
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            s_Compact = true;
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children)
                Collect(child.m_GameObject, all);
        }
    }
}
