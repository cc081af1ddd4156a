/*
 * Shows a force field object while the sibling BuyableHouseLock is locked and hides it when
 * unlocked. The server reacts to lock events, sends the state stamped with its current timestep
 * and applies it locally. Receivers apply a message only when its timestep is newer than the last
 * one they accepted, so late or repeated messages are dropped.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(BuyableHouseLock))]
public class DoorForceField : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_FORCE_FIELD_ON;

    [SerializeField]
    private GameObject forceFieldInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_FORCE_FIELD_ON = networkObject.RegisterRPC(ClientSetForceFieldOn);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        BuyableHouseLock houseLock = GetComponent<BuyableHouseLock>();
        houseLock.onLocked += OnLocked;
        houseLock.onUnlocked += OnUnlocked;

        // Applies the lock state present at network start, since the events only report later
        // changes.
        if(houseLock.IsLocked())
        {
            OnLocked();
        }
        else
        {
            OnUnlocked();
        }
    }

    private void OnUnlocked()
    {
        SetForceFieldOn(false);
    }

    private void OnLocked()
    {
        SetForceFieldOn(true);
    }

    // server-only
    private void SetForceFieldOn(bool bOn)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // No RPC is sent when the field already shows the requested state. activeInHierarchy is
        // also false while a parent is inactive.
        if (forceFieldInstance == null || forceFieldInstance.gameObject.activeInHierarchy == bOn)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_FORCE_FIELD_ON, true, RPCRecievers.Others | RPCRecievers.Clients | RPCRecievers.Local, HawkNetworkManager.DefaultInstance.GetTimestep(), bOn);
        SetForceFieldOn_Internal(bOn);
    }

    private void SetForceFieldOn_Internal(bool bOn)
    {
        if (forceFieldInstance != null)
        {
            forceFieldInstance.SetActive(bOn);
        }
    }

    private ulong previousTimestep;
    private void ClientSetForceFieldOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // The timestep is read before the flag, matching the order SetForceFieldOn writes them.
        // Example: after accepting timestep 12, a message stamped 11 or 12 is ignored.
        ulong timestep = reader.ReadUInt64();

        if (timestep <= previousTimestep)
        {
            // our timestep is inaccurate and don't need to update again
            return;
        }

        previousTimestep = timestep;

        bool bOn = reader.ReadBoolean();
        SetForceFieldOn_Internal(bOn);
    }
}
