using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.SceneInstance, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, true)]
public class VehicleManager : UnitySingleton<VehicleManager>
{
    public delegate void VehicleEvent(PlayerVehicle vehicle);
    public event VehicleEvent onVehicleSpawned;
    public event VehicleEvent onVehicleDespawned;

    private List<PlayerVehicle> vehicles = new List<PlayerVehicle>();
    private bool bMakeAllVehiclesNonInteractable = false;
    private int nextVehicleIndex = 0;
    private GameInstance gameInstance;
    private HawkNetworking.HawkNetworkManager networkManager;

    private void Start()
    {
        gameInstance = UnitySingleton<GameInstance>.Instance;
        networkManager = HawkNetworking.HawkNetworkManager.DefaultInstance;
    }

    // Vehicles spawned while the non-interactable mode is on are switched off at assignment, so
    // the mode also covers later spawns.
    public void Assign(PlayerVehicle playerVehicle)
    {
        if (playerVehicle)
        {
            if (bMakeAllVehiclesNonInteractable) { playerVehicle.SetInteractable(false); }
            
            vehicles.Add(playerVehicle);
            onVehicleSpawned?.Invoke(playerVehicle);
        }
    }

    public void Unassign(PlayerVehicle playerVehicle)
    {
        if (playerVehicle)
        {
            vehicles.Remove(playerVehicle);
            onVehicleDespawned?.Invoke(playerVehicle);
        }
    }

    private void FixedUpdate()
    {
        UpdateVehicleOptimization();
    }

    // Round-robins over the list, updating about one twentieth of the vehicles per physics tick;
    // 45 vehicles gives ceil(45/20)=3 per tick, so each is revisited roughly every 15 ticks.
    private void UpdateVehicleOptimization()
    {
        int vehicleCount = vehicles.Count;
        // Computed before the empty check; with zero vehicles it is 0 and the early return follows
        // anyway.
        int iterationCount = Mathf.CeilToInt(vehicleCount / 20.0f);

        //Exit if there is nothing to iterate
        if(vehicleCount == 0) { return; }
        
        //Check if this game is a client or host
        bool bIsServer = networkManager.IsServer();

        //Find the local controllers so we can check if the vehicle is in range, to optimize
        List<PlayerController> playerControllers = gameInstance.GetPlayerControllers();
        int playerControllerCount = playerControllers.Count;

        //Iterate the amount of vehicles to update within a tick, so not all the vehicles are updated at once
        for (int index = 0; index < iterationCount; index++)
        {
            //Loop back to the start if the next index is bigger or equal to the vehicle count
            if (nextVehicleIndex >= vehicleCount) { nextVehicleIndex = 0; }

            //Find the current vehicle to update
            PlayerVehicle vehicle = vehicles[nextVehicleIndex];
            if (vehicle)
            {
                // Clients never measure distance and always mark vehicles optimized; only the
                // server keeps nearby vehicles active.
                bool bShouldOptimize = true;
                if (bIsServer)
                {
                    //Get the transform for this vehicle and cache it to a local variable
                    Vector3 vehiclePosition = vehicle.transform.position;
                    float vehicleOptimizationRadius = vehicle.GetOptimizationRadius();

                    //Iterate the player controllers to find if any of them are within range of the vehicle
                    for (int playerControllerIndex = 0; playerControllerIndex < playerControllerCount; playerControllerIndex++)
                    {
                        //Get the current playercontroller that's being iterated on
                        PlayerController playerController = playerControllers[playerControllerIndex];
                        Transform playerTransform = playerController.GetPlayerTransform();

                        //Exit if there isn't any playertransform for the current playercontroller
                        if (playerTransform)
                        {
                            float playerBufferDistance = 0.0f;
                            PlayerVehicle playerVehicle = playerTransform.GetComponentInParent<PlayerVehicle>();
                            if(playerVehicle)
                            {
                                // A player inside a vehicle extends the range by that vehicle's
                                // own radius, so two moving vehicles wake each other earlier.
                                playerBufferDistance = playerVehicle.GetOptimizationRadius();
                            }

                            //Get the seperation from the players transform and the vehicle transform
                            float sqrDistance = (vehiclePosition - playerTransform.position).sqrMagnitude;
                            float optimizationDistance = vehicleOptimizationRadius + playerBufferDistance;
                            // Squared to compare against sqrMagnitude without a square root; radii
                            // 30 and 10 give 40, compared as 1600.
                            optimizationDistance *= optimizationDistance;

                            //Only optimize the vehicle if the distance is further away than the radius
                            if (sqrDistance <= optimizationDistance)
                            {
                                bShouldOptimize = false;
                                break;
                            }
                        }
                    }
                }
                vehicle.SetIsOptimized(bShouldOptimize);
            }
            nextVehicleIndex++;
        }
    }

    public int GetVehicleCount() { return vehicles.Count; }
    public List<PlayerVehicle> GetVehicles() { return vehicles; }
    public void SetMakeAllVehiclesNonInteractable(bool bMakeAllVehiclesNonInteractable)
    {
        this.bMakeAllVehiclesNonInteractable = bMakeAllVehiclesNonInteractable;
        if(bMakeAllVehiclesNonInteractable) { IterateVehicles(x => x.SetInteractable(false)); }
        else { IterateVehicles(x => x.SetInteractable(true)); }
    }

    public void IterateVehicles(System.Action<PlayerVehicle> expression)
    {
        foreach(PlayerVehicle vehicle in vehicles)
        {
            expression(vehicle);
        }
    }
}
