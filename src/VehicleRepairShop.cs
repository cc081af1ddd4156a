/*
 * Server-side repair bay. A vehicle entering the shutter trigger starts a coroutine that opens the
 * shutter and closes it again once the entrance is clear. A vehicle entering the repair trigger
 * starts a coroutine that waits for exactly one vehicle behind a closed, still shutter, then
 * resets its damage, locks it in place for repairTime and reopens the shutter. The two coroutines
 * coordinate through repairingVehicle and the shared shutter, and each clears its own handle when
 * it ends so that a new one can start. Clients hear of a repair through an RPC that plays a sound.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class VehicleRepairShop : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_VEHICLE_REPAIRED;

    [SerializeField]
    private float repairTime = 1f;

    [SerializeField]
    private ShutterDoor shutterDoor;

    [SerializeField]
    private VehicleTriggerEvent shutterDoorTrigger;

    [SerializeField]
    private VehicleTriggerEvent shutterDoorSensorTrigger;

    [SerializeField]
    private VehicleTriggerEvent repairTrigger;

    [SerializeField]
    [EventRef]
    private string repairedSound = "event:/Objects/Objects_CarRepairShop_Repair";

    private Coroutine serverShutterDoorCoroutine;

    private Coroutine serverRepairCoroutine;

    private PlayerVehicle repairingVehicle;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The RPC id is assigned here and must exist before ServerRepair sends it.
        RPC_CLIENT_VEHICLE_REPAIRED = networkObject.RegisterRPC(ClientVehicleRepaired);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        shutterDoorTrigger.onVehicleEntered += OnShutterDoorTriggerEntered;
        shutterDoorTrigger.onVehicleExited += OnShutterDoorTriggerExited;
        repairTrigger.onVehicleEntered += OnRepairTriggerEntered;
        repairTrigger.onVehicleExited += OnRepairTriggerExited;
    }

    private void OnRepairTriggerEntered(PlayerVehicle vehicle)
    {
        // Only one repair coroutine runs at a time; vehicles entering while it runs start nothing
        // new.
        if (networkObject.IsServer() && serverRepairCoroutine == null)
        {
            serverRepairCoroutine = StartCoroutine(ServerRepair());
        }
    }

    private void OnRepairTriggerExited(PlayerVehicle vehicle)
    {
        networkObject.IsServer();
    }

    private void OnShutterDoorTriggerEntered(PlayerVehicle vehicle)
    {
        if (networkObject.IsServer() && serverShutterDoorCoroutine == null)
        {
            serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoor());
        }
    }

    private void OnShutterDoorTriggerExited(PlayerVehicle vehicle)
    {
        networkObject.IsServer();
    }

    private IEnumerator ServerRepair()
    {
        // Waits one frame at a time until the trigger is empty, or until it holds exactly one
        // vehicle and the shutter is closed and not moving; two vehicles inside, for example, keep
        // it waiting.
        do
        {
            yield return null;
        }
        while (repairTrigger.GetVehicles().Count != 0 && (repairTrigger.GetVehicles().Count != 1 || shutterDoor.IsOpen() || shutterDoor.IsMoving()));
        // Checked again because the loop also ends when the trigger empties, and in that case
        // nothing is repaired.
        if (repairTrigger.GetVehicles().Count == 1 && shutterDoor.IsClosed() && !shutterDoor.IsMoving())
        {
            PlayerVehicle playerVehicle = repairTrigger.GetVehicles()[0];
            // A vehicle without a driver is not repaired; the shutter coroutine is started
            // instead, if it is not already running, so the door opens.
            if (playerVehicle && playerVehicle.GetDriverPlayerController())
            {
                PlayerVehicleDestructable vehicleDestructable = playerVehicle.GetComponent<PlayerVehicleDestructable>();
                if (vehicleDestructable)
                {
                    vehicleDestructable.ServerResetVehicle();
                    playerVehicle.SetLockMovement(this, true);
                    // Stays set while the vehicle is held, which makes ServerShutterDoor wait
                    // rather than open the shutter during the repair.
                    repairingVehicle = playerVehicle;
                    networkObject.SendRPC(RPC_CLIENT_VEHICLE_REPAIRED);
                    yield return new WaitForSeconds(repairTime);
                    repairingVehicle = null;
                    playerVehicle.SetLockMovement(this, false);
                }
                shutterDoor.ServerSetShutterOpen(true);
            }
            else if (serverShutterDoorCoroutine == null)
            {
                serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoor());
            }
        }
        serverRepairCoroutine = null;
    }

    private IEnumerator ServerShutterDoor()
    {
        // Any repair in progress is waited out before the shutter opens.
        while (repairingVehicle)
        {
            yield return null;
        }
        shutterDoor.ServerSetShutterOpen(true);
        while (true)
        {
            yield return null;
            // Closes only when both door triggers are empty, the bay holds at most one vehicle and
            // every vehicle in it has a driver.
            if (shutterDoorTrigger.GetVehicles().Count <= 0 && shutterDoorSensorTrigger.GetVehicles().Count <= 0 && repairTrigger.GetVehicles().Count <= 1 && !repairTrigger.GetVehicles().Exists((PlayerVehicle x) => x && !x.GetDriverPlayerController()))
            {
                break;
            }
        }
        shutterDoor.ServerSetShutterOpen(false);
        serverShutterDoorCoroutine = null;
    }

    private void ClientVehicleRepaired(HawkNetReader reader, HawkRPCInfo info)
    {
        // Plays only for RPCs sent by the host, and only when a sound event is set.
        if (info.sender.IsHost && !string.IsNullOrEmpty(repairedSound))
        {
            RuntimeManager.PlayOneShot(repairedSound, base.transform.position);
        }
    }
}
