/*
 * Runs a server-side taxi job in which each player drives a vehicle, collects NPC passengers at a
 * random pickup and carries them to a random dropoff, earning money per trip until a set number of
 * deliveries completes the job. ServerJobStarted finds or spawns the vehicle, and
 * OnVehicleReadyHandled hooks it and creates its per-vehicle state. StartNextPickup then arms a
 * pickup. Trigger callbacks from the child pickups and dropoffs drive the loop: a pickup seats
 * NPCs and chooses a dropoff, and a delivery pays out and starts the next pickup. The shared
 * dictionaries keyed by vehicle must be cleared through VehicleRemove so that later callbacks
 * ignore that vehicle. Sounds reach the owning client through two RPCs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class TaxiJobMission : JobMission
{
    /// <summary>
    /// RPC ids returned by RegisterRPCs; they are only valid after that registration has run.
    /// </summary>
    private byte RPC_CLIENT_SUCCESSFUL_DELIVERY;
    private byte RPC_CLIENT_SUCCESSFUL_PICKUP;
    
    [SerializeField]
    [FMODUnity.EventRef]
    private string deliveredSound = "event:/UI/UI_DeliverItem";

    [SerializeField]
    [FMODUnity.EventRef]
    private string pickupSound = "event:/UI/UI_TaxiPickup";

    [SerializeField]
    private PlayerVehicle taxiVehiclePrefab;
    
    [SerializeField]
    private Transform[] playerVehicleSpawns;
    
    /// <summary>
    /// Number of deliveries that ends the job; deliveries past this count are ignored.
    /// </summary>
    [SerializeField]
    private int winStateDeliveredCount = 5;

    [SerializeField]
    private int minMoneyPerDelivery = 3;

    [SerializeField]
    private int maxMoneyPerDelivery = 10;

    /// <summary>
    /// Pickup-to-dropoff distance at which the reward reaches maxMoneyPerDelivery; shorter trips
    /// are paid proportionally less.
    /// </summary>
    [SerializeField]
    private float distanceForMaxMoney = 1200;

    /// <summary>
    /// Every pickup under this object, in child order; a pickup's position in this list is the
    /// index that other missions compare in IsAvaliable.
    /// </summary>
    private List<TaxiJobPickup> jobPickups = new();
    /// <summary>
    /// Pickups not currently assigned to a vehicle; StartNextPickup takes one out and a delivery
    /// puts it back.
    /// </summary>
    private List<TaxiJobPickup> jobPickups_Avaliable = new();
    
    private List<TaxiJobDropoff> jobDropoffs = new();

    private TaxiJobInformation jobInformation = new();

    /// <summary>
    /// Number of players the job started with; used to split the money, and lowered when a player's
    /// vehicle could not be provided.
    /// </summary>
    private int startPlayerCount;
    /// <summary>
    /// Taxis this mission spawned itself, which it destroys on release; hookedVehicles holds every
    /// vehicle whose events are subscribed, whether spawned or borrowed.
    /// </summary>
    private List<PlayerVehicle> spawnedVehicles = new();
    private List<PlayerVehicle> hookedVehicles = new();
    private Dictionary<PlayerVehicle, PlayerController> playersInVehicles = new();

    private Dictionary<PlayerVehicle, List<PlayerNPCController>> npcsInVehicle = new();
    /// <summary>
    /// Per-vehicle trip state (driver, active pickup and dropoff, previous dropoff); a vehicle
    /// missing here is ignored by every trigger callback.
    /// </summary>
    private Dictionary<PlayerVehicle, TaxiJobPlayerVehicle> activeVehiclePoints = new();

    protected override void Awake()
    {
        base.Awake();
        
        // Pickups start hidden and all available; dropoffs keep their scene state and only have
        // their objective zone toggled later.
        GetComponentsInChildren(true, jobPickups);
        jobPickups_Avaliable.AddRange(jobPickups);

        for (int i = 0; i < jobPickups.Count; i++)
        {
            jobPickups[i].gameObject.SetActive(false);
            jobPickups[i].onVehicleEntered += OnVehicleEnteredPickup;
        }
        
        GetComponentsInChildren(true, jobDropoffs);

        for (int i = 0; i < jobDropoffs.Count; i++)
        {
            jobDropoffs[i].onVehicleEntered += OnVehicleEnteredDropoff;
        }

        // Set after base.Awake has run, so this value replaces anything the base assigned.
        maxPlayers = 1;
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        
        RPC_CLIENT_SUCCESSFUL_DELIVERY = networkObject.RegisterRPC(ClientSuccessfulDelivery);
        RPC_CLIENT_SUCCESSFUL_PICKUP = networkObject.RegisterRPC(ClientSuccessfulPickup);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Iterates backwards because VehicleRemove removes the entry from hookedVehicles (and
        // spawnedVehicles) while the loop is running.
        for (int i = hookedVehicles.Count - 1; i >= 0; i--)
        {
            if (hookedVehicles[i])
            {
                VehicleRemove(hookedVehicles[i]);
            }
        }
        
        // Any spawned taxis still left after unhooking are emptied and vanished here.
        for (int i = spawnedVehicles.Count - 1; i >= 0; i--)
        {
            PlayerVehicle spawnedVehicle = spawnedVehicles[i];
            if (spawnedVehicle)
            {
                spawnedVehicle.EvacuateAll();
                VanishComponent.VanishAndDestroy(spawnedVehicle.gameObject);
            }
        }
        
        spawnedVehicles.Clear();
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);
        startPlayerCount = controllers.Count;
    }

    private void OnVehicleEnteredDropoff(TaxiJobDropoff dropoff, PlayerVehicle vehicle)
    {
        // A vehicle counts only at its own assigned dropoff; passing through other dropoffs does
        // nothing.
        if (activeVehiclePoints.TryGetValue(vehicle, out TaxiJobPlayerVehicle taxiJob))
        {
            if (taxiJob.activeDropoff == dropoff)
            {
                VehicleDroppedOffSuccessfully(dropoff, vehicle, taxiJob);
            }
        }
    }

    private void OnVehicleEnteredPickup(TaxiJobPickup pickup, PlayerVehicle vehicle)
    {
        if (activeVehiclePoints.TryGetValue(vehicle, out TaxiJobPlayerVehicle taxiJob))
        {
            // Requiring no active dropoff stops a second pass through the same pickup from
            // spawning passengers again once they are already on board.
            if (taxiJob.activePickup == pickup && !taxiJob.activeDropoff)
            {
                VehiclePickedUpSuccessfully(pickup, vehicle, taxiJob);
            }
        }
    }

    private void VehicleDroppedOffSuccessfully(TaxiJobDropoff dropoff, PlayerVehicle vehicle, TaxiJobPlayerVehicle taxiJob)
    {
        // Guards against extra dropoff triggers after the win count has been reached.
        if (jobInformation.deliveredCount >= winStateDeliveredCount)
        {
            return;
        }
        
        if (npcsInVehicle.TryGetValue(vehicle, out List<PlayerNPCController> npcs))
        {
            // The NPC list is handed to the dropoff before its NPCs are destroyed, and the vehicle
            // entry is removed so that VehicleRemove will not try to replace them later.
            dropoff.ServerEnqueuDropoff(npcs);
            
            // delete all npcs after delivering
            for (int i = 0; i < npcs.Count; i++)
            {
                npcs[i].networkObject.Destroy();
            }
            
            npcsInVehicle.Remove(vehicle);
        }
        
        jobInformation.deliveredCount++;
        
        // Mathf.Lerp clamps its factor to 0..1 and the cast truncates. For example, 600 units with
        // the defaults gives Lerp(3, 10, 0.5) = 6.5, which becomes 6; any trip of 1200 units or
        // more pays 10.
        float distance = Vector3.Distance(taxiJob.activeDropoff.transform.position, taxiJob.activePickup.transform.position);
        // ok time to get the money reward
        int moneyReward = (int)Mathf.Lerp(minMoneyPerDelivery, maxMoneyPerDelivery, distance / this.distanceForMaxMoney);

        jobInformation.earnt += moneyReward;

        taxiJob.activeDropoff.SetObjectiveZoneVisible(taxiJob.playerController, false);

        // Stored so the next dropoff choice can exclude this one.
        taxiJob.previousDropoff = taxiJob.activeDropoff;
        taxiJob.activeDropoff = null;
        
        // Both points must be cleared before StartNextPickup, which only assigns a pickup when
        // both are null. The finished pickup is returned to the pool first, so it can be drawn
        // again.
        jobPickups_Avaliable.Add(taxiJob.activePickup);
        taxiJob.activePickup = null;

        if (taxiJob.playerController)
        {
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFUL_DELIVERY, taxiJob.playerController.networkObject.GetOwner());
        }
        
        // Sent before the completion check so clients see the final count and total.
        ServerSendJobInformation();

        if (jobInformation.deliveredCount >= winStateDeliveredCount)
        {
            ServerJobCompleted();
        }
        else
        {
            StartNextPickup(vehicle);
        }
    }

    private void VehiclePickedUpSuccessfully(TaxiJobPickup pickup, PlayerVehicle vehicle, TaxiJobPlayerVehicle taxiJob)
    {
        // spawn the npcs
        VehicleSpawnNPCsInVehicle(pickup, vehicle);

        taxiJob.activePickup.ServerVanishNPCS();

        taxiJob.activePickup.SetGameObjectActive(false);
        taxiJob.activePickup.SetObjectiveZoneVisible(taxiJob.playerController, false);
        
        List<TaxiJobDropoff>candidateDropoffs = new List<TaxiJobDropoff>();
        var currentPosition = pickup.transform.position;
        
        // eliminate any with too close, too far or same dropoff as previous time
        for (int i = 0; i < jobDropoffs.Count; i++)
        {
            float distance = (currentPosition - jobDropoffs[i].transform.position).magnitude;
            // Keeps dropoffs between 150 and 500 units from the pickup, excluding the previous
            // dropoff. If none qualify, the whole dropoff list is used, which can include the
            // previous one.
            if (distance >= 150f && distance <= 500f && jobDropoffs[i] != taxiJob.previousDropoff)
            {
                candidateDropoffs.Add(jobDropoffs[i]);
            }
        }

        if (candidateDropoffs.Count == 0)
        {
            candidateDropoffs = jobDropoffs;
            Debug.LogWarning("There was no valid pickups within range, using all avaliable instead");
        }
        
        if (taxiJob.playerController)
        {
            networkObject.SendRPC(RPC_CLIENT_SUCCESSFUL_PICKUP, taxiJob.playerController.networkObject.GetOwner());
        }
        
        // Computed before the count check; the check below keeps an empty list from being indexed.
        int randomIndex = Random.Range(0, candidateDropoffs.Count);
        if (candidateDropoffs.Count > 0)
        {
            TaxiJobDropoff chosen = candidateDropoffs[randomIndex];
            if (chosen)
            {
                taxiJob.activeDropoff = chosen;
                chosen.SetObjectiveZoneVisible(taxiJob.playerController, true);
            }
        }
    }

    private void VehicleSpawnNPCsInVehicle(TaxiJobPickup pickup, PlayerVehicle vehicle)
    {
        // Only one passenger group per vehicle; a second spawn is refused until delivery or
        // VehicleRemove clears the entry.
        if (npcsInVehicle.ContainsKey(vehicle))
        {
            Debug.LogError("NPCs are already in vehicle", gameObject);
            return;
        }
        
        PlayerNPCVehicle npcVehiclePrefab = UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerNPCVehiclePrefab();
        if (!npcVehiclePrefab)
        {
            Debug.LogError($"Couldn't find {typeof(PlayerNPCVehicle)} prefab, have you moved it?");
            return;
        }
        
        ActionEnterExitInteract actionEnterExitInteract = vehicle.GetComponent<ActionEnterExitInteract>();
        if (actionEnterExitInteract)
        {
            PlayerNPCController[] chosenNPCs = pickup.GetNPCs();
            
            
            PlayerSeat[] seats = actionEnterExitInteract.GetSeats();
            // Seat 0 is the driver's, so a vehicle with 4 seats can carry at most 3 NPCs.
            if (chosenNPCs.Length > seats.Length - 1)
            {
                // -1 for driver
                Debug.LogError("The current vehicle cannot support all these npcs", gameObject);
                return;
            }

            int totalNPC = chosenNPCs.Length;
            
            List<PlayerNPCController> npcs = new();
            
            int seatIndex = 1; // skip to not include the driver seat!
            for (int i = 0; i < totalNPC; i++)
            {
                PlayerNPCController playerNPC = chosenNPCs[i];

                // An inactive NPC is skipped without using up a seat, so the next active NPC takes
                // that seat.
                if (!playerNPC.gameObject.activeInHierarchy)
                    continue;
                
                PlayerSeat seat = seats[seatIndex];

                if (seat)
                {
                    NPCAnimation playerNPCAnimation = new NPCAnimation();
                    playerNPCAnimation.Set(seat);

                    // The spawn callback may run later; it uses a per-NPC copy of seatIndex, and
                    // npcs is filled as spawns finish. The list is registered under the vehicle
                    // before that happens.
                    int npcSeatIndex = seatIndex;
                    NetworkPrefab.SpawnNetworkPrefab(npcVehiclePrefab.gameObject, (npcNetworkBehaviour) =>
                    {
                        if (npcNetworkBehaviour != null)
                        {
                            PlayerNPCVehicle playerNPCVehicle = npcNetworkBehaviour.GetComponent<PlayerNPCVehicle>();
                            
                            if (playerNPCVehicle)
                            {
                                var npcController = playerNPCVehicle.GetPlayerNPCController();
                                if (npcController)
                                {
                                    npcController.SetAnimation(playerNPCAnimation);
                                    
                                    playerNPCVehicle.AttachToVehicleSeat(vehicle, actionEnterExitInteract, npcSeatIndex);

                                    // The spawned passenger copies the clothes of the pickup NPC
                                    // it replaces.
                                    CharacterCustomize clothesCustomize = npcController.GetComponent<CharacterCustomize>();
                                    CharacterCustomize playerClothesCustomize = playerNPC.GetComponent<CharacterCustomize>();
                                    if (playerClothesCustomize && clothesCustomize)
                                    {
                                        clothesCustomize.SetClothesData(playerClothesCustomize.GetClothesData());
                                    }
                                    
                                    npcs.Add(npcController);
                                }   
                            }
                        }
                    });
                }
                
                // The seat index advances even when the seat is null, so the NPC never lands on a
                // different seat than its position.
                seatIndex++;
            }
            
            // Registered straight away, so the list is empty at first and is filled as the spawn
            // callbacks complete.
            npcsInVehicle.Add(vehicle, npcs);
        }
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
        if (playerControllerInteractor)
        {
            // The vehicle is found through whatever the player is currently in; if they are no
            // longer in it, no cleanup runs here.
            var action = playerControllerInteractor.GetEnteredAction();
            if (action != null)
            {
                var enteredGameObject = action.GetGameObject();
                PlayerVehicle playerVehicle = enteredGameObject.GetComponent<PlayerVehicle>();
                if (playerVehicle && activeVehiclePoints.TryGetValue(playerVehicle, out TaxiJobPlayerVehicle taxiJob))
                {
                    // clean up 
                    if (taxiJob.activeDropoff)
                    {
                        taxiJob.activeDropoff.SetObjectiveZoneVisible(playerController, false);
                    }

                    if (taxiJob.activePickup)
                    {
                        taxiJob.activePickup.SetGameObjectActive(false);
                        taxiJob.activePickup.SetObjectiveZoneVisible(playerController, false);
                    }
                    
                    VehicleRemove(playerVehicle);
                }
            }
        }

        if (startPlayerCount > 0)
        {
            // Integer division: for example, 25 earned with 2 starting players gives each player
            // 12.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.Money, jobInformation.earnt / startPlayerCount);
        }
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
        if (playerControllerInteractor)
        {
            PlayerVehicle vehicle = null;
            
            // A vehicle the player already occupies is used as it is; a taxi is spawned only when
            // there is none.
            IActionEnterExitInteract action = playerControllerInteractor.GetEnteredAction();
            if (action != null)
            {
                GameObject vehicleGameObject = action.GetGameObject();
                if (vehicleGameObject)
                {
                    vehicle = vehicleGameObject.GetComponent<PlayerVehicle>();
                }
            }
            
            if (!vehicle)
            {
                if (taxiVehiclePrefab)
                {
                    // Spawn points are used in rotation by how many taxis already exist. For
                    // example, with 3 points and 4 spawned, point 1 is used; the count grows only
                    // once the spawn callback runs.
                    Transform spawn = playerVehicleSpawns[spawnedVehicles.Count % playerVehicleSpawns.Length];
                
                    if (spawn)
                    {
                        // Vehicles within 1 unit of the spawn point are cleared first; the HashSet
                        // collapses a vehicle hit through several colliders into one entry.
                        var results = Physics.OverlapSphere(spawn.position, 1.0f, LayerMask.GetMask("Vehicle"), QueryTriggerInteraction.Ignore);
                        HashSet<PlayerVehicle> overlappingVehicles = new HashSet<PlayerVehicle>();
            
                        for (int i = 0; i < results.Length; i++)
                        {
                            var overlappingVehicle = results[i].GetComponentElseParent<PlayerVehicle>();
                            if (overlappingVehicle)
                            {
                                overlappingVehicles.Add(overlappingVehicle);
                            }
                        }

                        foreach (PlayerVehicle vehicleClear in overlappingVehicles)
                        {
                            if (vehicleClear)
                            {
                                vehicleClear.EvacuateAll();
                                VanishComponent.VanishAndDestroy(vehicleClear.gameObject);
                            }
                        }
                        
                        NetworkPrefab.SpawnNetworkPrefab(taxiVehiclePrefab.gameObject, (spawnedBehaviour) =>
                        {
                            PlayerVehicle spawnedVehicle = spawnedBehaviour as PlayerVehicle;
                            if (spawnedVehicle)
                            {
                                spawnedVehicles.Add(spawnedVehicle);
                                OnVehicleReadyHandled(playerController, spawnedVehicle, true);
                            }
                        }, spawn.position, spawn.rotation);
                    }
                }
                else
                {
                    Debug.LogError("No prefab for vehicle", gameObject);
                    // A null vehicle leads to the failure branch of OnVehicleReadyHandled.
                    OnVehicleReadyHandled(playerController, null, false);
                }
            }
            else
            {
                OnVehicleReadyHandled(playerController, vehicle, false);
            }
        }
    }

    private void OnVehicleReadyHandled(PlayerController playerController, PlayerVehicle playerVehicle, bool bSpawnedVehicle)
    {
        if (playerVehicle)
        {
            playerVehicle.onVehicleDestroyed += OnVehicleDestroyed;
            // Dictionary.Add throws if this vehicle is already registered.
            playersInVehicles.Add(playerVehicle, playerController);
            
            PlayerVehicleRoadAI playerVehicleRoadAI = playerVehicle.GetComponent<PlayerVehicleRoadAI>();
            if (playerVehicleRoadAI)
            {
                // A vehicle driven by road AI has its NPCs replaced and the AI component removed,
                // so the player is left with a plain vehicle.
                playerVehicleRoadAI.ReplaceAllNpcsWithSpawnedDynamicNPCs();
                Destroy(playerVehicleRoadAI);
            }
            
            ActionEnterExitInteract actionEnterExitInteract = playerVehicle.GetActionEnterExitInteract();
            if (actionEnterExitInteract)
            {
                if (bSpawnedVehicle)
                {
                    // Only a freshly spawned taxi needs the player put inside; a borrowed vehicle
                    // already has them. Passengers are then cleared, and other players are blocked
                    // from entering, so the seats are free for job NPCs.
                    actionEnterExitInteract.RequestEnter(playerController);
                }
                actionEnterExitInteract.SetInteractable(false, false);
                actionEnterExitInteract.EvacuateAllExceptDriver(true);
            }
            
            // Hooked only after the entry and evacuation above, so any driver change those calls
            // raise synchronously never reaches OnPlayerDriverChanged.
            playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;
            hookedVehicles.Add(playerVehicle);
            
            TaxiJobPlayerVehicle newJobPlayerVehicle = new TaxiJobPlayerVehicle();
            newJobPlayerVehicle.playerController = playerController;
            activeVehiclePoints.Add(playerVehicle, newJobPlayerVehicle);
            
            StartNextPickup(playerVehicle);
        }
        else
        {
            ServerJobFailed(playerController, "Couldn't spawn a vehicle");
            // Removing the failed player from the divisor keeps the remaining players' share of
            // the money correct.
            startPlayerCount--;
        }
    }

    private void OnVehicleDestroyed(PlayerVehicle playerVehicle)
    {
        if (playersInVehicles.TryGetValue(playerVehicle, out var player))
        {
            if (player)
            {
                ServerJobFailed(player, "Vehicle destroyed");
            }

            // Only the player mapping is dropped here; the trip state and event hooks are left
            // untouched.
            playersInVehicles.Remove(playerVehicle);
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);
        
        if (objective)
        {
            // With 18 earned after 3 of 5 deliveries, this shows "Total Earned: $18" and "3 / 5"
            // on the next line.
            objective.SetJobObjective($"Total Earned: ${jobInformation.earnt}\n{jobInformation.deliveredCount} / {winStateDeliveredCount}", playerController, true);
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Any change of driver ends the job for the player who was driving.
        if (previousDriver)
        {
            // remove the player
            ServerJobFailed(previousDriver, "Left the vehicle");
        }

        if (actionInteract)
        {
            PlayerVehicle vehicle = actionInteract.GetComponent<PlayerVehicle>();
            if (vehicle)
            {
                // The vehicle is released even when there was no previous driver.
                VehicleRemove(vehicle);
            }
        }
    }

    private void VehicleRemove(PlayerVehicle playerVehicle)
    {
        playerVehicle.onPlayerDriverChanged -= OnPlayerDriverChanged;
        playerVehicle.onVehicleDestroyed -= OnVehicleDestroyed;

        ActionEnterExitInteract actionEnterExitInteract = playerVehicle.GetActionEnterExitInteract();
        if (actionEnterExitInteract)
        {
            // Taxis this mission spawned are emptied, locked and destroyed, while borrowed
            // vehicles are made interactable again.
            if (spawnedVehicles.Contains(playerVehicle))
            {
                actionEnterExitInteract.EvacuateAll(true);
                actionEnterExitInteract.SetLocked(true);
                VanishComponent.VanishAndDestroy(playerVehicle.gameObject);
                spawnedVehicles.Remove(playerVehicle);
            }
            else if (actionEnterExitInteract)
            {
                actionEnterExitInteract.SetInteractable(true, false);
            }
        }

        hookedVehicles.Remove(playerVehicle);
        // After this the trigger callbacks ignore the vehicle, because they all look it up in
        // activeVehiclePoints.
        activeVehiclePoints.Remove(playerVehicle);

        if (npcsInVehicle.TryGetValue(playerVehicle, out List<PlayerNPCController> npcs))
        {
            for (int i = 0; i < npcs.Count; i++)
            {
                if (npcs[i])
                {
                    // Passengers still on board are converted with ReplaceWithSpawnedDynamicNPC;
                    // they are not destroyed.
                    PlayerNPCVehicle.ReplaceWithSpawnedDynamicNPC(npcs[i]);
                }
            }
            npcsInVehicle.Remove(playerVehicle);
        }
    }

    private void StartNextPickup(PlayerVehicle playerVehicle)
    {
        TaxiJobPickup pickup = GetNextAvaliablePickup(playerVehicle.transform.position);
        if (pickup)
        {
            if (activeVehiclePoints.TryGetValue(playerVehicle, out TaxiJobPlayerVehicle taxiJob))
            {
                // Does nothing while a trip is in progress or once the driver is gone, so a pickup
                // is never assigned twice.
                if (taxiJob.activePickup == null && taxiJob.activeDropoff == null && taxiJob.playerController)
                {
                    // Leaving the pool here is what IsAvaliable in other missions checks, so a
                    // pickup in use cannot be handed out by another instance of the same job.
                    jobPickups_Avaliable.Remove(pickup);
                    taxiJob.activePickup = pickup;

                    // The pickup's NPCs are refreshed before it is shown, so passengers are
                    // present when it appears.
                    pickup.ServerRefreshNPCs();

                    pickup.SetGameObjectActive(true);
                    pickup.SetObjectiveZoneVisible(taxiJob.playerController, true);
                }
            }
        }
    }

    private void ClientSuccessfulDelivery(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Runs on the client that owns the driver; an empty event path plays nothing.
        if (!string.IsNullOrEmpty(deliveredSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(deliveredSound);
        }
    }

    private void ClientSuccessfulPickup(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(pickupSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(pickupSound);
        }
    }

    /// <summary>
    /// Picks a random pickup, from those 80 to 400 units away from the given position or else from
    /// all available, that every active mission with the same asset id still has free. It makes up
    /// to 50 draws and returns null if none passes, in which case StartNextPickup assigns nothing.
    /// </summary>
    private TaxiJobPickup GetNextAvaliablePickup(Vector3 position)
    {
        int tries = 0;
        
        TaxiJobPickup tryPickup = null;
        
        // The search also returns this mission itself, so its own pool is checked along with the
        // others.
        TaxiJobMission[] currentMissions = FindObjectsOfType<TaxiJobMission>();
        List<TaxiJobMission> deliveryMissions = new(); // get all delivery missions currently ongoing
        Guid guid = GetAssetId();

        for (int i = 0; i < currentMissions.Length; i++)
        {
            if (currentMissions[i] && currentMissions[i].GetAssetId() == guid)
                deliveryMissions.Add(currentMissions[i]);
        }
        
        List<TaxiJobPickup> discoveredPickups = new();

        for (int g = 0; g < jobPickups_Avaliable.Count; g++)
        {
            Vector3 offset = position - jobPickups_Avaliable[g].transform.position;
            float distance = offset.magnitude;
            if (distance >= 80f && distance <= 400f)
            {
                // within range
                discoveredPickups.Add(jobPickups_Avaliable[g]);
            }
        }
        
        if (discoveredPickups.Count == 0)
        {
            discoveredPickups = jobPickups_Avaliable;
            Debug.LogWarning("There was no valid pickups within range, using all avaliable instead");
        }

        // tries limit incase we can't find anything
        while (!tryPickup && tries++ < 50)
        {
            // index is the pickup's position in this mission's jobPickups, and the other missions
            // are checked at that same position in their own lists.
            TaxiJobPickup taxiPickup = GetNextPickup_Internal(discoveredPickups, out int index);
            if (taxiPickup != null)
            {
                bool is_pickup_avaliable_for_all_players = true;
                for (int i = 0; i < deliveryMissions.Count; i ++)
                {
                    if (!deliveryMissions[i].IsAvaliable(index))
                    {
                        is_pickup_avaliable_for_all_players = false;
                        break;
                    }
                }

                if (is_pickup_avaliable_for_all_players)
                {
                    tryPickup = taxiPickup;
                }
            }
            else
            {
                Debug.LogError("Something went wrong");
                return null;
            }
        }

        return tryPickup;
    }

    /// <summary>
    /// Tells whether the pickup at this position in jobPickups is still in this mission's free
    /// pool.
    /// </summary>
    private bool IsAvaliable(int pickupIndex)
    {
        TaxiJobPickup jobPickup = jobPickups[pickupIndex];

        for (int i = 0; i < jobPickups_Avaliable.Count; i++)
        {
            if (jobPickup == jobPickups_Avaliable[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Draws from the whole free pool, with no distance filter.
    /// </summary>
    private TaxiJobPickup GetNextPickup_Internal(out int pickupIndex)
    {
        return GetNextPickup_Internal(jobPickups_Avaliable, out pickupIndex);
    }
    
    private TaxiJobPickup GetNextPickup_Internal(List<TaxiJobPickup> avaliable, out int pickupIndex)
    {
        pickupIndex = -1;

        if (avaliable.Count == 0)
        {
            Debug.LogError("No avaliable pickups");
            return null;
        }
        
        // The draw is uniform over the given list, and pickupIndex then maps the result back to
        // its position in jobPickups; it stays -1 if the result is not found there.
        int avaliable_Index = Random.Range(0, avaliable.Count);
        TaxiJobPickup result = avaliable[avaliable_Index];
        
        for (int i = 0; i < jobPickups.Count; i++)
        {
            if (jobPickups[i] == result)
            {
                pickupIndex = i;
                break;
            }
        }

        return result;
    }

    public override HawkNetworking.IHawkMessage GetJobInformationMessage()
    {
        // Returns the live jobInformation object, so the message reflects the counts at the moment
        // it is read.
        return jobInformation;
    }
}
