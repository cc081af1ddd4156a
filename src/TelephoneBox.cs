/*
 * Lets a player inside the box pick one of their unlocked vehicles and have it spawned beside the
 * box. When the local player becomes driver, a TelephoneBoxVehicleDisplay is created and shown;
 * when they leave, it is closed and destroyed. The display's choice comes back through
 * ClientSpawnVehicle, which sends the player's network id and the vehicle GUID to the server.
 * ServerSpawnVehicle checks that the sender is still the driver, makes them exit, clears vehicles
 * near the spawn point, spawns the chosen prefab, seats the player and records it as their
 * personal vehicle.
 */
using HawkNetworking;

using System;
using System.Collections.Generic;

using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class TelephoneBox : StaticObject
{
    [SerializeField]
    private Vector3 rotationAxis = Vector3.up;

    /// <summary>
    /// World Y at which the preview display is instantiated.
    /// </summary>
    private const float InstanceHeight = 5000.0f;
    private const float PropRotationSpeed = 20.0f;
    /// <summary>
    /// Radius around vehicleSpawnTransform within which existing vehicles are removed before a
    /// spawn; the red gizmo draws it.
    /// </summary>
    private const float DeleteVehiclesInRange = 5.0f;

    private byte RPC_SERVER_SPAWN_VEHICLE;

    [SerializeField]
    private TelephoneBoxVehicleDisplay vehicleDisplayPrefab;
    [SerializeField]
    private Transform vehicleSpawnTransform;
    [SerializeField]
    private VehiclesScriptableObject avaliableVehiclesData;
    [SerializeField]
    private Transform rotatingProp;

    protected ActionEnterExitInteract? actionInteract;

    private TelephoneBoxVehicleDisplay? displayInstance;

    protected override void Awake()
    {
        base.Awake();

        actionInteract = GetComponent<ActionEnterExitInteract>();

        if (actionInteract)
        {
            actionInteract.onDriverChanged += new ActionEnterExitInteract.ActionEnterExitDriverChanged(OnDriverChanged);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_SPAWN_VEHICLE = networkObject.RegisterRPC(ServerSpawnVehicle);
    }

    /// <summary>
    /// Only local players are handled, so each machine builds a display solely for its own driver.
    /// The previous driver is handled before the new one.
    /// </summary>
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController? previousDriver, PlayerController? currentDriver)
    {
        if (previousDriver && previousDriver.IsLocal())
        {
            if (displayInstance)
            {
                displayInstance!.CloseDisplay(this);
            }

            DestroyTelephoneVehicleDisplay();
        }
        if (currentDriver && currentDriver.IsLocal())
        {
            TelephoneBoxVehicleDisplay? telephoneBoxVehicleDisplay = CreateTelephoneVehicleDisplay();
            if (telephoneBoxVehicleDisplay)
            {
                telephoneBoxVehicleDisplay.ShowDisplay(this, currentDriver);
            }
        }
    }

    /// <summary>
    /// Destroys the whole display object. The field is not reset and relies on Unity's
    /// destroyed-object null check.
    /// </summary>
    private void DestroyTelephoneVehicleDisplay()
    {
        if (displayInstance)
        {
            Destroy(displayInstance!.gameObject);
        }
    }

    private void Update()
    {
        if (rotatingProp)
        {
            // Turns 20 degrees per second about rotationAxis; multiplying on the right makes it a
            // local-space axis. At 60 fps each frame adds about 0.33 degrees.
            Quaternion localRotationChange = Quaternion.AngleAxis(Time.deltaTime * PropRotationSpeed, rotationAxis);
            rotatingProp.rotation *= localRotationChange;
        }
    }

    /// <summary>
    /// Reuses an existing display. Otherwise it needs both the prefab and a network manager, and
    /// returns null if either is missing.
    /// </summary>
    private TelephoneBoxVehicleDisplay? CreateTelephoneVehicleDisplay()
    {
        if (displayInstance)
        {
            return displayInstance;
        }

        if (vehicleDisplayPrefab && HawkNetworkManager.DefaultInstance)
        {
            GameObject? displayGameObject = Instantiate(vehicleDisplayPrefab.gameObject, Vector3.up * InstanceHeight, Quaternion.identity);
            if (displayGameObject)
            {
                displayInstance = displayGameObject!.GetComponent<TelephoneBoxVehicleDisplay>();
            }
        }

        return displayInstance;
    }

    /// <summary>
    /// Sends only ids, and the server resolves the prefab by GUID from its own
    /// avaliableVehiclesData. Nothing is sent if the vehicle has no GUIDComponent.
    /// </summary>
    public void ClientSpawnVehicle(PlayerVehicle? vehiclePrefab, PlayerController playerController)
    {
        if(!vehiclePrefab || !playerController)
        {
            return;
        }

        if(networkObject != null)
        {
            GUIDComponent? guidComponent = vehiclePrefab.GetGUIDComponent();
            if (guidComponent)
            {
                networkObject.SendRPC(RPC_SERVER_SPAWN_VEHICLE, RPCRecievers.Server, playerController.networkObject.GetNetworkID(), guidComponent!.GetGUID());
            }
        }
    }

    private void ServerSpawnVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads must follow the send order: network id first, then GUID.
        uint playerNetworkId = reader.ReadUInt32();
        PlayerController? playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkId);
        if(playerController && actionInteract)
        {
            PlayerControllerEmployment employment = playerController!.GetPlayerControllerEmployment();
            // Rejects requests from anyone who is not the current driver or who has no employment
            // component.
            if(playerController == actionInteract!.GetDriverController() && employment)
            {
                // The player is made to exit before any spawn, and the GUID is read only after the
                // driver check passes.
                actionInteract!.RequestExit(playerController);

                Guid vehicleGUID = reader.ReadGUID();

                if(playerController && avaliableVehiclesData)
                {
                    PlayerVehicle? vehiclePrefab = avaliableVehiclesData!.Find(vehicleGUID);
                    if(vehiclePrefab)
                    {
                        // Every networked vehicle on the Vehicle layer within 5 units is evacuated
                        // and vanished to make room; for example, a vehicle whose collider is 3
                        // units away is removed.
                        Collider[] colliders = Physics.OverlapSphere(vehicleSpawnTransform.position, DeleteVehiclesInRange, LayerMask.GetMask("Vehicle"));
                        foreach(Collider collider in colliders)
                        {
                            PlayerVehicle? playerVehicle = collider.GetComponentElseParent<PlayerVehicle>();
                            if(playerVehicle && playerVehicle!.networkObject != null)
                            {
                                playerVehicle!.EvacuateAll();
                                VanishComponent.VanishAndDestroy(playerVehicle!.gameObject);
                            }
                        }

                        // Once spawned, the player is asked to enter the new vehicle and it
                        // becomes their personal vehicle.
                        NetworkPrefab.SpawnNetworkPrefab(vehiclePrefab!.gameObject, x => {
                            PlayerVehicle? playerVehicle = x as PlayerVehicle;
                            if(playerVehicle)
                            {
                                playerVehicle!.GetActionEnterExitInteract()?.RequestEnter(playerController);
                                employment!.SetPersonalVehicle(playerVehicle);
                            }
                        }, vehicleSpawnTransform.position, vehicleSpawnTransform.rotation, null, false, false);
                    }
                }
            }
        }
    }

    public ActionEnterExitInteract? GetActionEnterExitInteract()
    {
        return actionInteract;
    }

    /// <summary>
    /// Returns null only for a null controller. Otherwise it returns a list in GetVehiclePrefabs
    /// order, which is empty when the player has no unlocker or there are no prefabs.
    /// </summary>
    public List<PlayerVehicle>? GetUnlockedVehicles(PlayerController playerController)
    {
        if (playerController == null)
        {
            return null;
        }

        List<PlayerVehicle> unlockedVehicles = new List<PlayerVehicle>();

        PlayerControllerUnlocker? unlocker = playerController.GetPlayerControllerUnlocker();
        if(unlocker)
        {
            PlayerVehicle[]? prefabs = avaliableVehiclesData!.GetVehiclePrefabs();
            if (prefabs != null)
            {
                foreach (PlayerVehicle prefab in prefabs)
                {
                    if (unlocker!.IsVehicleUnlocked(prefab))
                    {
                        unlockedVehicles.Add(prefab);
                    }
                }
            }
        }

        return unlockedVehicles;
    }

    /// <summary>
    /// Editor markers: a yellow cube at the spawn point and the clearing radius as a red wire
    /// sphere.
    /// </summary>
    private void OnDrawGizmos()
    {
        if(vehicleSpawnTransform)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawCube(vehicleSpawnTransform!.position + Vector3.up * 0.5f, Vector3.one);

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(vehicleSpawnTransform!.position, DeleteVehiclesInRange);
        }
    }
}
