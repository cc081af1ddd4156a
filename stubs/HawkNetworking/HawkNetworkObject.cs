// Stand-in for HawkNetworking.HawkNetworkObject (the maker's networking library is not here): the network side of
// one HawkNetworkBehaviour: its id, its owner, its registered RPCs. RPCs are dispatched in this process: the
// arguments are written with a HawkNetWriter and the handler reads them back from a fresh HawkNetReader, once, if
// the target includes this process (see RPCRecievers); remote peers do not exist.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    public class HawkNetworkObject
    {
        public delegate void RPCCallback(HawkNetReader reader, HawkRPCInfo info);

        private readonly HawkNetworkManager manager;
        private readonly HawkNetworkBehaviour behaviour;
        private readonly uint networkId;
        private readonly bool bSceneObject;
        private readonly List<RPCCallback> rpcs = new List<RPCCallback>();
        private readonly HawkConnection owner;

        /// <summary>Raised once when the network object goes away (destroyed over the network or with its object).</summary>
        public readonly HawkAction<HawkNetworkObject> onDestroy = new HawkAction<HawkNetworkObject>();

        /// <summary>Raised with the new "this process owns it" value when the owner changes: here only when the object has
        /// started and its owner is this process (owners are fixed at spawn).</summary>
        public readonly HawkAction<bool> ownershipChanged = new HawkAction<bool>();

        internal HawkNetworkObject(HawkNetworkManager manager, HawkNetworkBehaviour behaviour, uint networkId, HawkConnection owner, bool bSceneObject)
        {
            this.manager = manager;
            this.behaviour = behaviour;
            this.networkId = networkId;
            this.owner = owner;
            this.bSceneObject = bSceneObject;
        }

        internal bool bDestroyed;

        public uint GetNetworkID() => networkId;

        public HawkConnection GetOwner() => owner;

        public bool IsOwner() => owner != null && owner.Me;

        public bool IsServer() => manager && manager.IsServer();

        public HawkNetworkBehaviour GetNetworkBehaviour() => behaviour;

        /// <summary>True for an object that was in a scene, false for one spawned with InstantiateNetworkPrefab.</summary>
        public bool IsSceneNetworkObject() => bSceneObject;

        /// <summary>Adds a handler; its index is the id that SendRPC takes.</summary>
        public byte RegisterRPC(RPCCallback callback)
        {
            if (rpcs.Count > byte.MaxValue)
            {
                throw new InvalidOperationException("HawkNetworkObject: more than 256 RPCs on " + behaviour);
            }
            rpcs.Add(callback);
            return (byte)(rpcs.Count - 1);
        }

        public void SendRPC(byte rpcid) => Send(rpcid, ReachesMe(RPCRecievers.All), Array.Empty<object>());

        public void SendRPC(byte rpcid, RPCRecievers receivers, params object[] args) => Send(rpcid, ReachesMe(receivers), args);

        /// <summary>The flag asks peers that join later to get the call too (nobody can join here).</summary>
        public void SendRPC(byte rpcid, bool bBuffered, RPCRecievers receivers, params object[] args) => Send(rpcid, ReachesMe(receivers), args);

        public void SendRPC(byte rpcid, HawkConnection target, params object[] args) => Send(rpcid, target != null && target.Me, args);

        public void SendRPCUnreliable(byte rpcid, RPCRecievers receivers, params object[] args) => Send(rpcid, ReachesMe(receivers), args);

        public void SendRPCUnreliable(byte rpcid, HawkConnection target, params object[] args) => Send(rpcid, target != null && target.Me, args);

        /// <summary>Forgets the buffered calls of one RPC (none are kept: nobody can join later).</summary>
        public void ClearBuffered(byte rpcid)
        {
        }

        /// <summary>Server only: destroys the object on every peer.</summary>
        public void Destroy()
        {
            if (bDestroyed)
            {
                return;
            }
            if (!IsServer() && !bLocalOnly)
            {
                Debug.LogWarning("HawkNetworkObject.Destroy: only the server destroys network objects");
                return;
            }
            manager.DestroyNetworkObject(this);
        }

        /// <summary>Server only: destroys the object on every peer after <paramref name="delay"/> seconds.</summary>
        public void Destroy(float gracePeriod)
        {
            if (gracePeriod <= 0f)
            {
                Destroy();
                return;
            }
            NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.Wait(gracePeriod, Destroy));
        }

        /// <summary>Whether a call to <paramref name="receivers"/> reaches this process, which is the server (the host), a
        /// client and the caller at once (see RPCRecievers): it is in Server, Clients and Me, in Owner when IsOwner() and
        /// in NotOwner otherwise; never in the remote clients, the others, the joiners or the server excluding the
        /// caller. A target naming no group is everyone.</summary>
        private bool ReachesMe(RPCRecievers receivers)
        {
            bool bOwner = IsOwner();
            RPCRecievers groups = receivers & ~RPCRecievers.Buffer;
            return groups == RPCRecievers.None
                || (groups & (RPCRecievers.Server | RPCRecievers.Clients | RPCRecievers.Me)) != 0
                || ((groups & RPCRecievers.Owner) != 0 && bOwner)
                || ((groups & RPCRecievers.NotOwner) != 0 && !bOwner);
        }

        /// <summary>True for a network object made by FakeInitialize: known only here, its RPCs run here even offline.</summary>
        internal bool bLocalOnly;

        private void Send(byte rpcid, bool bToMe, object[] args)
        {
            if (bDestroyed || !manager || (!manager.IsConnected() && !bLocalOnly))
            {
                return;
            }
            HawkNetWriter writer = new HawkNetWriter();
            if (args != null)
            {
                foreach (object arg in args)
                {
                    writer.WriteObject(arg);
                }
            }
            if (!bToMe)
            {
                return;
            }
            if (rpcid >= rpcs.Count)
            {
                Debug.LogError("HawkNetworkObject: RPC " + rpcid + " is not registered on " + behaviour);
                return;
            }
            try
            {
                rpcs[rpcid](new HawkNetReader(writer.ToArray()), new HawkRPCInfo(manager.GetMe()));
            }
            catch (Exception e)
            {
                Debug.LogError("RPC " + rpcs[rpcid].Method.Name + " on " + behaviour + " threw: " + e);
            }
        }
    }
}
