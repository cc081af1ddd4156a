// Stand-in for HawkNetworking.HawkNetworkBehaviour, HawkNetworkSubBehaviour and IHawkNetworkSubBehaviour (the maker's
// networking library is not here). A HawkNetworkBehaviour is a component that gets a HawkNetworkObject: one spawned
// with HawkNetworkManager.InstantiateNetworkPrefab at once, one already in a scene (or added to a live object) once
// the manager is connected, at the latest when it starts or in the manager's next frame. Then, for each object of
// the batch: RegisterRPCs (the behaviour's, then its sub-behaviours'), NetworkStart (likewise), NetworkPost (likewise).
// Sub-behaviours are the IHawkNetworkSubBehaviour components on the object and its children whose nearest
// HawkNetworkBehaviour (upwards) is this one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    public interface IHawkNetworkSubBehaviour
    {
        void RegisterRPCs(HawkNetworkObject networkObject);
        void NetworkStart(HawkNetworkObject networkObject);
        void NetworkPost(HawkNetworkObject networkObject);
    }

    public class HawkNetworkBehaviour : MonoBehaviour
    {
        /// <summary>Null until the object is networked.</summary>
        [field: NonSerialized]
        public HawkNetworkObject networkObject { get; protected set; }

        // The callback lists are not serialized: an instantiated copy starts with lists of its own, as in Unity.
        /// <summary>Raised after this behaviour's (and its sub-behaviours') RegisterRPCs, so helpers can add RPCs.</summary>
        [NonSerialized]
        public readonly HawkAction<HawkNetworkObject> registerRPCs = new HawkAction<HawkNetworkObject>();

        /// <summary>Raised after this behaviour's (and its sub-behaviours') NetworkStart.</summary>
        [NonSerialized]
        public readonly HawkAction<HawkNetworkObject> networkStart = new HawkAction<HawkNetworkObject>();

        /// <summary>Raised after this behaviour's (and its sub-behaviours') NetworkPost.</summary>
        [NonSerialized]
        public readonly HawkAction<HawkNetworkObject> networkPost = new HawkAction<HawkNetworkObject>();

        /// <summary>Raised once when the network object is destroyed or the behaviour itself is.</summary>
        [NonSerialized]
        public readonly HawkAction<HawkNetworkBehaviour> onDestroy = new HawkAction<HawkNetworkBehaviour>();

        /// <summary>The prefab's addressable asset GUID (32 hex digits), stamped on a network prefab and kept by its
        /// instances; one is made the first time it is asked for if none was stamped.</summary>
        [SerializeField]
        private string assetId;

        [NonSerialized]
        private bool bDestroyRaised;

        public string GetAssetIdRaw()
        {
            if (string.IsNullOrEmpty(assetId))
            {
                assetId = Guid.NewGuid().ToString("N");
            }
            return assetId;
        }

        public Guid GetAssetId() => Guid.Parse(GetAssetIdRaw());

        internal void CopyAssetId(HawkNetworkBehaviour prefab) => assetId = prefab.GetAssetIdRaw();

        /// <summary>True when the network object is one that was in a scene (not spawned).</summary>
        public bool IsSceneObject() => networkObject != null && networkObject.IsSceneNetworkObject();

        /// <summary>Gives this behaviour a network object of its own at once, known only in this process (not in the
        /// manager's list), and runs its start callbacks; for objects that are not shared over the network.</summary>
        public void FakeInitialize()
        {
            if (networkObject == null)
            {
                HawkNetworkManager.DefaultInstance.FakeInitialize(this);
            }
        }

        internal void RaiseDestroyed()
        {
            if (!bDestroyRaised)
            {
                bDestroyRaised = true;
                onDestroy.Invoke(this);
            }
        }

        protected virtual void Awake()
        {
            networkObject = null;
            HawkNetworkManager.DefaultInstance.AddPending(this);
        }

        protected virtual void Start()
        {
            HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
            if (networkObject == null && manager.IsConnected())
            {
                manager.ProcessPending();
            }
        }

        protected virtual void OnDestroy()
        {
            if (HawkNetworkManager.InstanceExists)
            {
                HawkNetworkManager.DefaultInstance.OnBehaviourDestroyed(this);
            }
            RaiseDestroyed();
        }

        protected virtual void OnValidate()
        {
        }

        protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
        {
        }

        protected virtual void NetworkStart(HawkNetworkObject networkObject)
        {
        }

        protected virtual void NetworkPost(HawkNetworkObject networkObject)
        {
        }

        /// <summary>The sub-behaviours that belong to this behaviour (see the file header).</summary>
        internal List<IHawkNetworkSubBehaviour> GetSubBehaviours()
        {
            List<IHawkNetworkSubBehaviour> result = new List<IHawkNetworkSubBehaviour>();
            foreach (IHawkNetworkSubBehaviour sub in GetComponentsInChildren<IHawkNetworkSubBehaviour>(true))
            {
                if (sub is Component component && FindOwner(component.transform) == this)
                {
                    result.Add(sub);
                }
            }
            return result;
        }

        private static HawkNetworkBehaviour FindOwner(Transform transform)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                HawkNetworkBehaviour owner = t.GetComponent<HawkNetworkBehaviour>();
                if (owner != null)
                {
                    return owner;
                }
            }
            return null;
        }

        internal void Attach(HawkNetworkObject networkObject) => this.networkObject = networkObject;

        internal void CallRegisterRPCs()
        {
            RegisterRPCs(networkObject);
            foreach (IHawkNetworkSubBehaviour sub in GetSubBehaviours())
            {
                if (sub is HawkNetworkSubBehaviour hawkSub)
                {
                    hawkSub.Attach(networkObject);
                }
                sub.RegisterRPCs(networkObject);
            }
            registerRPCs.Invoke(networkObject);
        }

        internal void CallNetworkStart()
        {
            NetworkStart(networkObject);
            foreach (IHawkNetworkSubBehaviour sub in GetSubBehaviours())
            {
                sub.NetworkStart(networkObject);
            }
            networkStart.Invoke(networkObject);
        }

        internal void CallNetworkPost()
        {
            NetworkPost(networkObject);
            foreach (IHawkNetworkSubBehaviour sub in GetSubBehaviours())
            {
                sub.NetworkPost(networkObject);
            }
            networkPost.Invoke(networkObject);
        }
    }

    /// <summary>A component that takes part in the network object of the nearest HawkNetworkBehaviour above it.</summary>
    public class HawkNetworkSubBehaviour : MonoBehaviour, IHawkNetworkSubBehaviour
    {
        [field: NonSerialized]
        public HawkNetworkObject networkObject { get; protected set; }

        internal void Attach(HawkNetworkObject networkObject) => this.networkObject = networkObject;

        public virtual void RegisterRPCs(HawkNetworkObject networkObject)
        {
            this.networkObject = networkObject;
        }

        public virtual void NetworkStart(HawkNetworkObject networkObject)
        {
            this.networkObject = networkObject;
        }

        public virtual void NetworkPost(HawkNetworkObject networkObject)
        {
        }

        protected virtual void OnValidate()
        {
        }
    }
}
