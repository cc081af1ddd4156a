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
        public HawkNetworkObject networkObject { get; private set; }

        /// <summary>The prefab's id, kept by its instances (made the first time it is asked for).</summary>
        private string assetId;

        public Guid GetAssetId()
        {
            if (string.IsNullOrEmpty(assetId))
            {
                assetId = Guid.NewGuid().ToString();
            }
            return Guid.Parse(assetId);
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

        internal void Detach() => networkObject = null;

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
        }

        internal void CallNetworkStart()
        {
            NetworkStart(networkObject);
            foreach (IHawkNetworkSubBehaviour sub in GetSubBehaviours())
            {
                sub.NetworkStart(networkObject);
            }
        }

        internal void CallNetworkPost()
        {
            NetworkPost(networkObject);
            foreach (IHawkNetworkSubBehaviour sub in GetSubBehaviours())
            {
                sub.NetworkPost(networkObject);
            }
        }
    }

    /// <summary>A component that takes part in the network object of the nearest HawkNetworkBehaviour above it.</summary>
    public class HawkNetworkSubBehaviour : MonoBehaviour, IHawkNetworkSubBehaviour
    {
        [field: NonSerialized]
        public HawkNetworkObject networkObject { get; private set; }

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
