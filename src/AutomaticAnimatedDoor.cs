/*
 * Drives an animator-based door from trigger volumes, and only the server decides whether it
 * opens. Trigger listeners attached at network start keep a list of colliders that pass the layer
 * mask and the optional isAllowedFunc filter. The first arrival opens the door and the last
 * departure closes it. SetOpen broadcasts the new state by RPC and applies it locally, and clients
 * apply it in ClientSetOpen; both paths end in SetOpen_Internal, which writes the animator bool. A
 * BuyableHouseLock on the same object can force the door shut and block opening while locked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class AutomaticAnimatedDoor : HawkNetworking.HawkNetworkSubBehaviour, IWobblySetBool
{
    [SerializeField] private Animator animator;
    [SerializeField] private string animatorParmeterBoolIsOpen = "bIsOpen";
    private List<Collider> objectsInTrigger = new List<Collider>();
    [SerializeField] private ColliderTriggerEvent[] detectionEvents;
    [SerializeField] private LayerMask allowedMask;
    /// <summary>
    /// Optional extra filter set from outside; when assigned, a collider must make it return true
    /// both to be admitted on entry and to be removed on exit.
    /// </summary>
    public Func<Collider, bool> isAllowedFunc;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(detectionEvents != null)
        {
            for(int i = 0; i < detectionEvents.Length; i++)
            {
                detectionEvents[i].onTriggerEnter.AddListener(OnTriggerEntered);
                detectionEvents[i].onTriggerExit.AddListener(OnTriggerExited);
            }
        }

        BuyableHouseLock buyableHouseLock = GetComponent<BuyableHouseLock>();
        if(buyableHouseLock != null)
        {
            buyableHouseLock.onLocked += OnLocked;
            buyableHouseLock.onUnlocked += OnUnlocked;

            if (buyableHouseLock.IsLocked())
            {
                // The lock may already be active before these handlers are attached, so its state
                // is applied here directly.
                OnLocked();
            }
        }

        // Pushes the serialized starting state into the animator so the visual matches bIsOpen on
        // this peer.
        SetOpen_Internal(bIsOpen);
    }

    #region RPCS
    private byte RPC_CLIENT_SET_OPEN;
    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }
    #endregion

    private void OnTriggerEntered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if(!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        if (isAllowedFunc != null && !isAllowedFunc.Invoke(collider))
        {
            return;
        }

        if (!objectsInTrigger.Contains(collider))
        {
            objectsInTrigger.Add(collider);
            if(objectsInTrigger.Count == 1)
            {
                OnFirstTriggerEntered();
            }
        }
    }

    private void OnTriggerExited(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (!HawkMathUtils.IsInLayerMask(collider.gameObject.layer, allowedMask))
        {
            return;
        }

        if (isAllowedFunc != null && !isAllowedFunc.Invoke(collider))
        {
            return;
        }

        // Removes this collider along with any entries whose objects were destroyed, which Unity's
        // bool conversion reports as false; only a real removal that empties the list closes the
        // door.
        if (objectsInTrigger.RemoveAll(x => x == collider || !x) > 0)
        {
            if (objectsInTrigger.Count == 0)
            {
                OnLastTriggerExited();
            }
        }
    }

    private void OnFirstTriggerEntered()
    {
        SetOpen(true);
    }

    private void OnLastTriggerExited()
    {
        SetOpen(false);
    }

    private void OnUnlocked()
    {
        bLocked = false;

        if (objectsInTrigger.Count > 0)
        {
            SetOpen(true);
        }
    }

    private void OnLocked()
    {
        // Closing must happen before bLocked is set, because SetOpen ignores every call while
        // locked.
        SetOpen(false);
        bLocked = true;
    }

    bool bLocked = false;

    public void SetOpen(bool bIsOpen)
    {
        // Only the server changes the state; clients and a locked door drop the request here, and
        // clients receive the change through ClientSetOpen.
        if (networkObject == null || !networkObject.IsServer() || bLocked)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, HawkNetworking.RPCRecievers.AllPlayersIncludingSender, bIsOpen);
        SetOpen_Internal(bIsOpen);
    }

    private void SetOpen_Internal(bool bIsOpen)
    {
        this.bIsOpen = bIsOpen;

        if(animator != null)
        {
            animator.SetBool(animatorParmeterBoolIsOpen, bIsOpen);
        }
    }

    public void Set(bool bValue)
    {
        SetOpen(bValue);
    }

    public void Toggle()
    {
        SetOpen(!bIsOpen);
    }

    private void ClientSetOpen(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The server already applied the state in SetOpen, so it skips its own copy of the
        // broadcast.
        if(networkObject.IsServer())
        {
            return;
        }

        bool bNewOpen = reader.ReadBoolean();
        SetOpen_Internal(bNewOpen);
    }

    [SerializeField] private bool bIsOpen;
}
