/*
 * Mirrors a server-side vehicle trigger onto clients. On the server, each base enter or exit edits
 * a list of vehicle network ids and restarts a coroutine that sends it one frame later, so several
 * changes in one frame go out as a single RPC. Clients ignore the copy the server sends itself and
 * diff the received list against the last one. They raise exit events for ids that vanished and,
 * once a new vehicle's network object exists, enter events for ids that appeared. A tracked
 * vehicle's destruction also counts as an exit on clients.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using Wobbly.Game;

public class VehicleTriggerEventNetworked : VehicleTriggerEvent, IHawkNetworkSubBehaviour
{
    private VehicleTriggerEventNetworkedData networkedData = new VehicleTriggerEventNetworkedData();
    private List<uint> previousEnteredLocal = new List<uint>();

    private byte RPC_CLIENT_TRIGGER_DATA_UPDATED;

    private HawkNetworkObject networkObject;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_TRIGGER_DATA_UPDATED = networkObject.RegisterRPC(ClientOnTriggerDataUpdated);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    protected override void OnVehicleEntered(PlayerVehicle playerVehicle)
    {
        base.OnVehicleEntered(playerVehicle);

        networkedData.enteredVehicles.Add(playerVehicle.networkObject.GetNetworkID());

        // Restarting the coroutine makes the send happen one frame after the last change, not once
        // per change.
        if (serverSendTriggerDataDelayCoroutine != null)
            StopCoroutine(serverSendTriggerDataDelayCoroutine);

        serverSendTriggerDataDelayCoroutine = StartCoroutine(ServerSendTriggerDataDelay());
    }

    protected override void OnVehicleExited(PlayerVehicle playerVehicle)
    {
        base.OnVehicleExited(playerVehicle);
        // Skips the list edit and the send once this component itself has been destroyed.
        if (this)
        {
            networkedData.enteredVehicles.Remove(playerVehicle.networkObject.GetNetworkID());

            if (serverSendTriggerDataDelayCoroutine != null)
                StopCoroutine(serverSendTriggerDataDelayCoroutine);

            serverSendTriggerDataDelayCoroutine = StartCoroutine(ServerSendTriggerDataDelay());
        }
    }

    private Coroutine serverSendTriggerDataDelayCoroutine;

    private IEnumerator ServerSendTriggerDataDelay()
    {
        yield return null;
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_DATA_UPDATED, true, RPCRecievers.All, networkedData.SerializeNonAlloc());
    }

    private void OnLocalVehicleEntered_NonServer(PlayerVehicle playerVehicle)
    {
        playerVehicle.onDestroy.AddCallback(OnVehicleDestroyed_NonServer);
        enteredVehicles.Add(playerVehicle);

        // First-vehicle fires only when the list goes from empty to one entry, before the
        // per-vehicle event.
        if (enteredVehicles.Count == 1)
            onFirstVehicleEntered?.Invoke(playerVehicle);
        onVehicleEntered?.Invoke(playerVehicle);
    }

    private void OnLocalVehicleExited_NonServer(PlayerVehicle playerVehicle)
    {
        playerVehicle.onDestroy.RemoveCallback(OnVehicleDestroyed_NonServer);
        // Events fire only if the vehicle was tracked, so a destroy callback followed by a server
        // exit for the same vehicle raises exit once.
        if (enteredVehicles.Remove(playerVehicle))
        {
            if (enteredVehicles.Count == 0)
                onLastVehicleExited?.Invoke(playerVehicle);
            onVehicleExited?.Invoke(playerVehicle);
        }
    }

    private void OnVehicleDestroyed_NonServer(HawkNetworkBehaviour networkBehaviour)
    {
        OnLocalVehicleExited_NonServer(networkBehaviour as PlayerVehicle);
    }

    private void ClientOnTriggerDataUpdated(HawkNetReader reader, HawkRPCInfo info)
    {
        // The RPC goes to all receivers, including the server, whose own state is already current.
        if (networkObject.IsServer())
            return;
        networkedData.Deserialize(reader.ReadBytesAndSize());

        for (int i = 0; i < previousEnteredLocal.Count; i++)
        {
            if (!networkedData.enteredVehicles.Contains(previousEnteredLocal[i]))
            {
                var networkedVehicle = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerVehicle>(previousEnteredLocal[i]);
                // A vehicle that can no longer be found gets no exit event here.
                if (networkedVehicle)
                {
                    OnLocalVehicleExited_NonServer(networkedVehicle);
                }
            }
        }
        for (int i = 0; i < networkedData.enteredVehicles.Count; i++)
        {
            if (!previousEnteredLocal.Contains(networkedData.enteredVehicles[i]))
            {
                NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerVehicle>(networkedData.enteredVehicles[i], x =>
                {
                    if (x) //make sure oject hasn't been destroyed
                        OnLocalVehicleEntered_NonServer(x);
                }));
            }
        }
        // Holds the ids just received, including vehicles whose entry is still waiting for their
        // network object.
        previousEnteredLocal.Clear();
        previousEnteredLocal.AddRange(networkedData.enteredVehicles);
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
