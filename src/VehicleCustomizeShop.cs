/*
 * Runs a networked vehicle customization bay. The server watches trigger volumes and waits until a
 * vehicle driven by its owner is inside with the shutter fully closed. It then locks that vehicle
 * and tells only the driver's client to open a customization display, and clients answer with
 * cancel or apply requests. Two server coroutines share activeVehicle, waitingForVehicleToLeave
 * and the shutter state: one holds the session, and the other opens the door for owners and keeps
 * it open while extra or non-owner vehicles are near. Notification triggers run on every peer to
 * show a local notice in non-personal vehicles.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[DisallowMultipleComponent]
public class VehicleCustomizeShop : HawkNetworkBehaviour
{
    /// <summary>
    /// Price returned by GetCost; the display compares it with the player's local money before
    /// sending a buy request.
    /// </summary>
    [SerializeField]
    private int cost = 50;

    /// <summary>
    /// Ids returned by RegisterRPCs; these two are sent by the server only to the driver's owning
    /// connection.
    /// </summary>
    private byte RPC_CLIENT_PLAYER_VEHICLE_ENTERED_SHOP;
    private byte RPC_CLIENT_PLAYER_VEHICLE_EXITED_SHOP;

    /// <summary>
    /// Sent by clients to RPCRecievers.Server, carrying the requesting controller's network id
    /// first.
    /// </summary>
    private byte RPC_SERVER_REQUEST_CANCEL;
    private byte RPC_SERVER_REQUEST_APPLY;

    [SerializeField]
    private VehicleTriggerEvent vehicleTriggerEvent;
    [SerializeField]
    private AssetReference customizeShopDisplayPrefab;
    [SerializeField]
    private VehicleTriggerEvent shutterDoorTrigger;
    [SerializeField]
    private VehicleTriggerEvent shutterSensorTrigger;
    [SerializeField]
    private VehicleTriggerEventNetworked notificationTrigger;
    [SerializeField]
    private ShutterDoor shutterDoor;
    [SerializeField]
    private LocalizedString nonPersonalVehicleText;

    /// <summary>
    /// Non-null while a session runs; InUse reads it, and ServerExitShop clears it to end the
    /// session.
    /// </summary>
    private PlayerVehicle activeVehicle;
    /// <summary>
    /// Set when a session ends with the vehicle still in the bay; both coroutines wait on it until
    /// OnVehicleExitedShopTrigger clears it.
    /// </summary>
    private PlayerVehicle waitingForVehicleToLeave;
    private PlayerController activeController;
    /// <summary>
    /// Client-side instance spawned for the local driver; released again by
    /// ClientPlayerVehicleExitedShop.
    /// </summary>
    private VehicleCustomizeShopDisplay activeDisplay;

    /// <summary>
    /// Coroutine handles double as running flags: each enumerator nulls its own handle at the end
    /// so a trigger can start a new run.
    /// </summary>
    private Coroutine serverTriggerCoroutine;
    private Coroutine serverShutterDoorCoroutine;
    /// <summary>
    /// Stops a second async instantiation while one is still pending, since activeDisplay is only
    /// set in the completion callback.
    /// </summary>
    private bool bSpawningDisplay;

    /// <summary>
    /// Subscribes on every peer; the handlers themselves check IsServer or IsLocal.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        vehicleTriggerEvent.onVehicleEntered += OnVehicleEnteredShopTrigger;
        vehicleTriggerEvent.onVehicleExited += OnVehicleExitedShopTrigger;

        shutterDoorTrigger.onVehicleEntered += OnShutterDoorTriggerEntered;
        shutterDoorTrigger.onVehicleExited += OnShutterDoorTriggerExited;
        
        notificationTrigger.onVehicleEntered += OnNotficationVehicleEntered;
        notificationTrigger.onVehicleExited += OnNotficationVehicleExited;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    /// <summary>
    /// The stored ids are what the SendRPC calls below use to address these handlers.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAYER_VEHICLE_ENTERED_SHOP    = networkObject.RegisterRPC(ClientPlayerVehicleEnteredShop);
        RPC_CLIENT_PLAYER_VEHICLE_EXITED_SHOP     = networkObject.RegisterRPC(ClientPlayerVehicleExitedShop);

        RPC_SERVER_REQUEST_CANCEL   = networkObject.RegisterRPC(ServerRequestCancel);
        RPC_SERVER_REQUEST_APPLY    = networkObject.RegisterRPC(ServerRequestApply);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    /// <summary>
    /// Server coroutine that drives the shutter door; it runs at most once at a time through
    /// serverShutterDoorCoroutine.
    /// </summary>
    private System.Collections.IEnumerator ServerShutterDoorEnumerator()
    {
        List<PlayerVehicle> vehiclesInTrigger = shutterDoorTrigger.GetVehicles();

        WaitForSeconds waitForSeconds = new WaitForSeconds(1f);

        // Nothing moves while a previous customer is still inside or a session is running.
        while(waitingForVehicleToLeave || InUse())
        {
            yield return null;
        }

        // An owner-driven vehicle at the door gets the shutter opened, and the door is held open,
        // polling once per second, until no such vehicle is in the door trigger's list.
        if (ContainsPersonalVehicleWithOwner(vehiclesInTrigger, out _))
        {
            shutterDoor.ServerSetShutterOpen(true);

            while (ContainsPersonalVehicleWithOwner(vehiclesInTrigger, out _))
            {
                yield return waitForSeconds;
            }
        }

        // Re-evaluated every frame until the door is fully closed and still: open if the sensor
        // sees any vehicle, the bay holds more than one, or a bay vehicle's driver is not its
        // owner; otherwise close. Example: one owner-driven car alone in the bay with an empty
        // sensor closes the door, and a second car entering makes the count 2 and reopens it.
        while (shutterDoor.IsOpen() || shutterDoor.IsMoving())
        {
            yield return null;

            bool bShouldBeOpen = shutterSensorTrigger.GetVehicles().Count != 0;

            int vehiclesInProximityCount = vehicleTriggerEvent.GetVehicles().Count;
            if(vehiclesInProximityCount > 1)
            {
                bShouldBeOpen = true;
            }

            foreach (PlayerVehicle vehicle in vehicleTriggerEvent.GetVehicles())
            {
                // Destroyed vehicles still listed compare as null in Unity and are skipped.
                if (!vehicle)
                {
                    continue;
                }
                if(!vehicle.IsDriverTheOwner())
                {
                    bShouldBeOpen = true;
                    break;
                }
            }

            if(bShouldBeOpen)
            {
                shutterDoor.ServerSetShutterOpen(true);
            }
            else
            {
                shutterDoor.ServerSetShutterOpen(false);
            }
        }
        serverShutterDoorCoroutine = null;
    }


    /// <summary>
    /// Server coroutine started when a vehicle enters the bay; it owns the whole session from
    /// waiting, through customization, to release.
    /// </summary>
    private System.Collections.IEnumerator ServerEnterTriggerEnumerator()
    {
        var vehicles = vehicleTriggerEvent.GetVehicles();

        while(waitingForVehicleToLeave)
        {
            yield return null;
        }
        // The one-second pause comes before any eligibility check, so a vehicle just driving in is
        // not captured instantly.
        yield return new WaitForSeconds(1f);
        // Loops while the bay is non-empty and there is no owner-driven vehicle or the door is
        // moving or open; it exits when the bay empties or an owner car sits behind a closed,
        // still door.
        do
        {
            yield return null;
        }
        while (vehicles.Count != 0 && (!ContainsPersonalVehicleWithOwner(vehicles, out _) || shutterDoor.IsMoving() || shutterDoor.IsOpen()));

        PlayerVehicle inUseVehicle = null;
        // Rechecked because the loop also exits on an empty bay; in that case the shutter
        // coroutine is started instead to settle the door.
        if (!shutterDoor.IsMoving() && !shutterDoor.IsOpen() && ContainsPersonalVehicleWithOwner(vehicles, out inUseVehicle))
        {
            PlayerController playerController = inUseVehicle.GetDriverPlayerController();
            ServerEnterShop(inUseVehicle, playerController);
            // This component is passed as the lock owner, and the same owner releases it after the
            // session.
            inUseVehicle.SetLockMovement(this, true);
        }
        else if (serverShutterDoorCoroutine == null)
        {
            serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoorEnumerator());
        }
        // Held until ServerExitShop clears activeVehicle on apply, cancel or the driver's
        // destruction.
        while (InUse())
        {
            yield return null;
        }

        yield return null;
        // A vehicle still present is let out: it is marked as waiting to leave, unlocked, and the
        // shutter opened. If it is gone or inactive, the shutter coroutine decides the door
        // instead.
        if (inUseVehicle && inUseVehicle.gameObject.activeInHierarchy)
        {
            waitingForVehicleToLeave = inUseVehicle;
            inUseVehicle.SetLockMovement(this, false);
            shutterDoor.ServerSetShutterOpen(true);
        }
        else
        {
            if (serverShutterDoorCoroutine == null)
            {
                serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoorEnumerator());
            }
        }
        serverTriggerCoroutine = null;
    }

    /// <summary>
    /// Starts a session on the server. If the vehicle has a PlayerVehicleDestructable it is reset
    /// first, and the driver's destruction is hooked so the session cannot outlive them. The
    /// ENTERED RPC goes only to the driver's owner, with vehicle id then controller id, the order
    /// ClientPlayerVehicleEnteredShop reads them.
    /// </summary>
    private void ServerEnterShop(PlayerVehicle playerVehicle, PlayerController driverController)
    {
        if(InUse())
        {
            Debug.LogError("The shop is already in use!");
            return;
        }
        activeVehicle = playerVehicle;
        activeController = driverController;

        PlayerVehicleDestructable playerVehicleDestructable = activeVehicle.GetComponent<PlayerVehicleDestructable>();
        if(playerVehicleDestructable)
        {
            playerVehicleDestructable.ServerResetVehicle();
        }

        activeController.onServerPlayerDestroyed += OnServerShopPlayerDestroyed;
        networkObject.SendRPC(RPC_CLIENT_PLAYER_VEHICLE_ENTERED_SHOP, driverController.networkObject.GetOwner(), playerVehicle.networkObject.GetNetworkID(), driverController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Does nothing on clients or with no session. The destroyed hook is removed before the fields
    /// are cleared, and clearing activeVehicle makes InUse false, which releases the enter
    /// coroutine.
    /// </summary>
    private void ServerExitShop()
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if(!activeController || !activeVehicle)
        {
            return;
        }

        activeController.onServerPlayerDestroyed -= OnServerShopPlayerDestroyed;
        networkObject.SendRPC(RPC_CLIENT_PLAYER_VEHICLE_EXITED_SHOP, activeController.networkObject.GetOwner(), activeVehicle.networkObject.GetNetworkID(), activeController.networkObject.GetNetworkID());

        activeVehicle = null;
        activeController = null;
    }

    /// <summary>
    /// If the driver is destroyed mid-session, the vehicle is vanished and the session ended.
    /// </summary>
    private void OnServerShopPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if(activeVehicle)
        {
            VanishComponent.VanishAndDestroy(activeVehicle.gameObject);
        }
        ServerExitShop();
    }

    /// <summary>
    /// Returns the first entry whose driver is its owner, in list order; with two such vehicles
    /// only the first is reported.
    /// </summary>
    private bool ContainsPersonalVehicleWithOwner(List<PlayerVehicle> vehicles, out PlayerVehicle vehicle)
    {
        vehicle = null;
        for(int i = 0; i < vehicles.Count; i++)
        {
            if(vehicles[i].IsDriverTheOwner())
            {
                vehicle = vehicles[i];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Client entry point; only a local controller may send, and the server checks that the sender
    /// owns it.
    /// </summary>
    public void RequestCancel(PlayerController playerController)
    {
        if(!playerController || !playerController.IsLocal())
        {
            return;
        }

        if(networkObject != null && playerController && playerController.IsLocal())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_CANCEL, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Writes the controller id and then the serialized data as a byte block, the order
    /// ServerRequestApply reads them in.
    /// </summary>
    public void RequestBuy(PlayerController playerController, VehicleCustomizeDataBase vehicleCustomizeData)
    {
        if(!playerController || !playerController.IsLocal())
        {
            return;
        }

        if (networkObject != null && playerController && playerController.IsLocal())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_APPLY, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), vehicleCustomizeData.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Runs on every peer but acts only for a local driver; the driver-changed hook keeps the
    /// notice in step with whoever drives while inside the trigger.
    /// </summary>
    private void OnNotficationVehicleEntered(PlayerVehicle playerVehicle)
    {
        PlayerController playerController = playerVehicle.GetDriverPlayerController();
        if (playerController && playerController.IsLocal())
        {
            playerVehicle.onPlayerDriverChanged += OnNotficationVehicleDriverChanged;
            if (!playerVehicle.IsPersonalVehicle(playerController))
            {
                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                if (playerControllerInteractor)
                {
                    playerControllerInteractor.ShowInteractNotification(this, null, nonPersonalVehicleText.GetLocalizedString(), false);
                }
            }
        }
    }

    /// <summary>
    /// Hides the notice for a local previous driver and shows it for a local new driver if the
    /// vehicle is not personal to them.
    /// </summary>
    private void OnNotficationVehicleDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (previousDriver && previousDriver.IsLocal())
        {
            var playerControllerInteractor = previousDriver.GetPlayerControllerInteractor();
            if(playerControllerInteractor)
            {
                playerControllerInteractor.HideInteractNotification(this);
            }
        }
        if (currentDriver && currentDriver.IsLocal())
        {
            PlayerVehicle playerVehicle = actionInteract.GetComponentElseParent<PlayerVehicle>();
            if (playerVehicle && !playerVehicle.IsPersonalVehicle(currentDriver))
            {
                PlayerControllerInteractor playerControllerInteractor = currentDriver.GetPlayerControllerInteractor();
                if (playerControllerInteractor)
                {
                    playerControllerInteractor.ShowInteractNotification(this, null, nonPersonalVehicleText.GetLocalizedString(), false);
                }
            }
        }
    }

    /// <summary>
    /// The hook is removed whatever the driver, so it never outlives the vehicle's stay in the
    /// trigger.
    /// </summary>
    private void OnNotficationVehicleExited(PlayerVehicle playerVehicle)
    {
        playerVehicle.onPlayerDriverChanged -= OnNotficationVehicleDriverChanged;
        PlayerController playerController = playerVehicle.GetDriverPlayerController();
        if (playerController && playerController.IsLocal() && !playerVehicle.IsPersonalVehicle(playerController))
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                playerControllerInteractor.HideInteractNotification(this);
            }
        }
    }

    /// <summary>
    /// Each arrival at the door restarts the shutter coroutine, so its door-trigger list is fetched
    /// again.
    /// </summary>
    private void OnShutterDoorTriggerEntered(PlayerVehicle playerVehicle)
    {
        if(networkObject.IsServer())
        {
            if (serverShutterDoorCoroutine != null)
            {
                StopCoroutine(serverShutterDoorCoroutine);
                serverShutterDoorCoroutine = null;
            }
            if(serverShutterDoorCoroutine == null)
            {
                serverShutterDoorCoroutine = StartCoroutine(ServerShutterDoorEnumerator());
            }
        }
    }

    private void OnShutterDoorTriggerExited(PlayerVehicle playerVehicle)
    {

    }

    /// <summary>
    /// Only one enter coroutine runs; vehicles arriving while it runs are seen through its shared
    /// vehicle list.
    /// </summary>
    private void OnVehicleEnteredShopTrigger(PlayerVehicle playerVehicle)
    {
        if(networkObject.IsServer() && serverTriggerCoroutine == null)
        {
            serverTriggerCoroutine = StartCoroutine(ServerEnterTriggerEnumerator());
        }
    }

    /// <summary>
    /// Runs on every peer; on the server, clearing the field releases both coroutines' waits.
    /// </summary>
    private void OnVehicleExitedShopTrigger(PlayerVehicle playerVehicle)
    {
        if(waitingForVehicleToLeave == playerVehicle)
        {
            waitingForVehicleToLeave = null;
        }
    }

    /// <summary>
    /// Accepted only if the sender owns the named controller and that controller drives the active
    /// vehicle. The vehicle's current data is exported as a template, overwritten from the sent
    /// bytes, imported back, and the session ended.
    /// </summary>
    private void ServerRequestApply(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerID = reader.ReadUInt32();
        PlayerController senderController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerID);
        if (senderController && senderController.networkObject.GetOwner() == info.sender &&
            activeVehicle && activeVehicle.GetDriverPlayerController() == senderController)
        {
            PlayerVehicleCustomizeBase playerVehicleCustomizeBase = activeVehicle.GetVehicleCustomize();
            if (playerVehicleCustomizeBase)
            {
                VehicleCustomizeDataBase vehicleCustomizeData = playerVehicleCustomizeBase.ExportVehicleCustomizeData();
                if (vehicleCustomizeData != null)
                {
                    vehicleCustomizeData.Deserialize(reader.ReadBytesAndSize());
                    playerVehicleCustomizeBase.ImportVehicleCustomizeData(vehicleCustomizeData);
                    ServerExitShop();
                }
            }
        }
    }

    /// <summary>
    /// Same ownership and driver checks as apply, then ends the session without changing the
    /// vehicle.
    /// </summary>
    private void ServerRequestCancel(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerID = reader.ReadUInt32();
        PlayerController senderController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerID);
        if(senderController && senderController.networkObject.GetOwner() == info.sender &&
            activeVehicle && activeVehicle.GetDriverPlayerController() == senderController)
        {
            ServerExitShop();
        }
    }

    /// <summary>
    /// Ignored unless sent by the host. The display is instantiated asynchronously 5000 units above
    /// the origin, away from play. An instance without a VehicleCustomizeShopDisplay is released
    /// again.
    /// </summary>
    private void ClientPlayerVehicleEnteredShop(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        PlayerVehicle playerVehicle = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerVehicle>(reader.ReadUInt32());
        PlayerController driverController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

        if(playerVehicle && driverController && driverController.IsLocal() && bSpawningDisplay == false && activeDisplay == null)
        {
            bSpawningDisplay = true;
            customizeShopDisplayPrefab.InstantiateAsync(Vector3.up * 5000f, Quaternion.identity).Completed += (x) =>
            {
                bSpawningDisplay = false;
                if (x.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    var display = x.Result.GetComponent<VehicleCustomizeShopDisplay>();
                    if (display)
                    {
                        this.activeDisplay = display;
                        this.activeDisplay.StartCustomize(this, driverController, playerVehicle);
                    }
                    else
                    {
                        Addressables.ReleaseInstance(x.Result);
                    }
                }
            };
        }
    }

    /// <summary>
    /// Host-only as well; stops the display, then releases its addressable instance and forgets it.
    /// </summary>
    private void ClientPlayerVehicleExitedShop(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        PlayerVehicle playerVehicle = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerVehicle>(reader.ReadUInt32());
        PlayerController driverController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

        if (playerVehicle && driverController && driverController.IsLocal() && activeDisplay)
        {
            activeDisplay.StopCustomize(this, driverController, playerVehicle);
            Addressables.ReleaseInstance(activeDisplay.gameObject);
            activeDisplay = null;
        }
    }

    /// <summary>
    /// Unity's bool conversion makes a destroyed vehicle count as not in use.
    /// </summary>
    public bool InUse()
    {
        return activeVehicle;
    }

    public int GetCost()
    {
        return cost;
    }
}
