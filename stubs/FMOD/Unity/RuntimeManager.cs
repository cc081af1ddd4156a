// Stand-in for FMODUnity.RuntimeManager (the FMOD audio engine is not here): creates silent event instances from
// event paths or GUIDs (a GUID is derived from its path, so the same path gives the same event), plays one-shots
// silently, loads banks at once, keeps instances attached to objects (their 3D attributes follow the object each
// frame) and hands out the studio and core systems.
using System;
using System.Collections.Generic;
using FMOD.StandIn;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public class RuntimeManager : MonoBehaviour
    {
        private sealed class AttachedInstance
        {
            public EventInstance instance;
            public Transform transform;
            public Rigidbody rigidbody;
            public Rigidbody2D rigidbody2D;
        }

        private static readonly List<AttachedInstance> attachedInstances = new List<AttachedInstance>();
        private static RuntimeManager instance;

        public bool isOverlayEnabled;

        /// <summary>
        /// Only the object is created here, whereas FMOD for Unity also initialises the FMOD system
        /// and loads its banks on first access.
        /// </summary>
        public static RuntimeManager Instance
        {
            get
            {
                if (instance == null)
                {
                    GameObject gameObject = new GameObject("FMOD.UnityIntegration.RuntimeManager");
                    instance = gameObject.AddComponent<RuntimeManager>();
                    DontDestroyOnLoad(gameObject);
                }
                return instance;
            }
        }

        public static FMOD.Studio.System StudioSystem => new FMOD.Studio.System(StudioState.StudioSystem);
        public static FMOD.System CoreSystem => new FMOD.System(StudioState.CoreSystem);

        internal static void ResetState()
        {
            lock (attachedInstances)
            {
                attachedInstances.Clear();
            }
        }

        public static Guid PathToGUID(string path)
        {
            Guid guid = StudioState.PathToGuid(path);
            if (guid == Guid.Empty)
            {
                throw new EventNotFoundException(path);
            }
            return guid;
        }

        public static EventDescription GetEventDescription(string path)
        {
            return GetEventDescription(PathToGUID(path));
        }

        public static EventDescription GetEventDescription(Guid guid)
        {
            if (StudioSystem.getEventByID(guid, out EventDescription description) != FMOD.RESULT.OK)
            {
                throw new EventNotFoundException(guid);
            }
            return description;
        }

        public static EventInstance CreateInstance(string path)
        {
            return CreateInstance(PathToGUID(path));
        }

        public static EventInstance CreateInstance(Guid guid)
        {
            GetEventDescription(guid).createInstance(out EventInstance newInstance);
            return newInstance;
        }

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            try
            {
                PlayOneShot(PathToGUID(path), position);
            }
            catch (EventNotFoundException)
            {
                Debug.LogWarning("[FMOD] Event not found: " + path);
            }
        }

        public static void PlayOneShot(Guid guid, Vector3 position = default)
        {
            EventInstance oneShot = CreateInstance(guid);
            oneShot.set3DAttributes(position.To3DAttributes());
            oneShot.start();
            oneShot.release();
        }

        public static void PlayOneShotAttached(string path, GameObject gameObject)
        {
            try
            {
                PlayOneShotAttached(PathToGUID(path), gameObject);
            }
            catch (EventNotFoundException)
            {
                Debug.LogWarning("[FMOD] Event not found: " + path);
            }
        }

        public static void PlayOneShotAttached(Guid guid, GameObject gameObject)
        {
            EventInstance oneShot = CreateInstance(guid);
            AttachInstanceToGameObject(oneShot, gameObject.transform, gameObject.GetComponent<Rigidbody>());
            oneShot.start();
            oneShot.release();
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody rigidbody = null)
        {
            Attach(new AttachedInstance { instance = instance, transform = transform, rigidbody = rigidbody });
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform, rigidbody));
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody2D rigidbody2D)
        {
            Attach(new AttachedInstance { instance = instance, transform = transform, rigidbody2D = rigidbody2D });
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform, rigidbody2D));
        }

        private static void Attach(AttachedInstance attached)
        {
            _ = Instance;
            lock (attachedInstances)
            {
                attachedInstances.RemoveAll(x => x.instance.handle == attached.instance.handle);
                attachedInstances.Add(attached);
            }
        }

        public static void DetachInstanceFromGameObject(EventInstance instance)
        {
            lock (attachedInstances)
            {
                attachedInstances.RemoveAll(x => x.instance.handle == instance.handle);
            }
        }

        // Attached instances follow their object; released instances and destroyed objects are let go.
        private void Update()
        {
            // Only attached instances are moved here; FMOD for Unity's Update also calls the
            // studio system's update each frame.
            lock (attachedInstances)
            {
                for (int i = attachedInstances.Count - 1; i >= 0; i--)
                {
                    AttachedInstance attached = attachedInstances[i];
                    if (!attached.instance.isValid() || attached.transform == null)
                    {
                        attachedInstances.RemoveAt(i);
                    }
                    else if (attached.rigidbody2D)
                    {
                        attached.instance.set3DAttributes(RuntimeUtils.To3DAttributes(attached.transform, attached.rigidbody2D));
                    }
                    else
                    {
                        attached.instance.set3DAttributes(RuntimeUtils.To3DAttributes(attached.transform, attached.rigidbody));
                    }
                }
            }
        }

        /// <summary>
        /// loadSamples is ignored in this stub, whereas FMOD for Unity also loads the bank's sample
        /// data when it is true.
        /// </summary>
        public static void LoadBank(string bankName, bool loadSamples = false)
        {
            StudioState.LoadBank(bankName);
        }

        /// <summary>
        /// Always false here because banks load at once, whereas FMOD for Unity gives true while
        /// any bank is still loading.
        /// </summary>
        public static bool AnyBankLoading()
        {
            return false;
        }

        /// <summary>
        /// Empty here because nothing loads in the background, whereas FMOD for Unity blocks until
        /// pending bank loads finish.
        /// </summary>
        public static void WaitForAllLoads()
        {
        }

        public static Bus GetBus(string path)
        {
            if (StudioSystem.getBus(path, out Bus bus) != FMOD.RESULT.OK)
            {
                throw new BusNotFoundException(path);
            }
            return bus;
        }

        public static VCA GetVCA(string path)
        {
            if (StudioSystem.getVCA(path, out VCA vca) != FMOD.RESULT.OK)
            {
                throw new VCANotFoundException(path);
            }
            return vca;
        }
    }
}
