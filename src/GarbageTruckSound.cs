/*
 * Adds a one-shot elevator lift sound to the road vehicle's sounds. GarbageTruckLiftSound sends an
 * RPC to the local client, which plays the event attached to the truck.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;


public class GarbageTruckSound : PlayerVehicleRoadSound
{
    [Header("Events", order = 0)]
    [SerializeField]
    [EventRef]
    private string truckLiftSound = "event:/Vehicles/GarbageTruck_Machine";

    private byte RPC_CLIENT_GARBAGE_TRUCK_LIFT_START;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_GARBAGE_TRUCK_LIFT_START = networkObject.RegisterRPC(GarbageTruckLiftStart);
    }

    public void GarbageTruckLiftSound()
    {
        // The RPC id is only set after RegisterRPCs has run on the network object.
        networkObject.SendRPC(RPC_CLIENT_GARBAGE_TRUCK_LIFT_START, RPCRecievers.LocalClient);
    }

    private void GarbageTruckLiftStart(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShotAttached(truckLiftSound, gameObject);
    }
}
