/*
 * Runs a multiplayer race as a job. It is server-driven, and each owning client gets RPCs telling
 * it which track nodes to highlight. StartJob checks the setup, records each racer's position, and
 * spawns and seats every racer in a vehicle at a start point. The vehicles stay locked, and may be
 * made indestructible, until the start countdown finishes. Track node hits move each racer's next
 * node and lap forward, and reaching the last node on the final lap completes the job for that
 * racer. When a racer finishes, by success or failure, their stats are dropped, their vehicle is
 * emptied and destroyed, and they are moved to an override spawn point or back to their recorded
 * position.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Both components are fetched in Awake. The later uses are still null-checked.
/// </summary>
[RequireComponent(typeof(JobMissionTimer))]
[RequireComponent(typeof(RaceJobMissionStartCountdown))]
public class RaceJobMission : JobMission
{
    /// <summary>
    /// The lap counter is compared against this value, and completion only happens when the last
    /// node is reached while lap equals laps.
    /// </summary>
    [SerializeField, Range(1,5)] 
    int laps = 1;

    /// <summary>
    /// This only takes effect when a job dispensor is set. A set override spawn point causes the
    /// exit and teleport even when this flag is false.
    /// </summary>
    [SerializeField] 
    bool bTeleportPlayerBackWhenFinished = true;

    [SerializeField, FMODUnity.EventRef] 
    string racingCheckPointSound = "event:/UI/UI_Racing_Checkpoint";

    /// <summary>
    /// This is ANDed into every indestructible request, so false leaves racer vehicles
    /// destructible. A destroyed vehicle then fails its racer through OnRacerDestroyed.
    /// </summary>
    [SerializeField] 
    bool bUseIndestructableSystem = true;
    
    [SerializeField]
    bool bRandomVehicleColors = true;
    
    /// Dictionary storing racing stats per player
    Dictionary<PlayerController, RaceJobPlayerStat> playerRaceStat = new Dictionary<PlayerController, RaceJobPlayerStat>();
    
    /// Dictionary storing racing vehicles per player
    Dictionary<PlayerController, PlayerVehicle> racerVehicles = new Dictionary<PlayerController, PlayerVehicle>();
    
    /// Last movement state applied to racers, also used for vehicles that spawn later
    bool bRacersAllowedMovement;
    
    /// Completed controllers, i.e. all players who finished all laps (for success later)
    List<PlayerController> completedControllers = new List<PlayerController>();
    
    /// RPCs
    private byte RPC_CLIENT_UPDATE_NODE;

    /// <summary>
    /// Each child is one start slot. The child count sets the player limit, and racer i in the
    /// controller list is placed at child i.
    /// </summary>
    [SerializeField] 
    Transform playerStartPoints;

    [SerializeField] 
    PlayerVehicle defaultVehicle;

    /// <summary>
    /// Used when the finishing player is not in completedControllers. When it has a spawn
    /// transform, the player is respawned through the gamemode instead of being returned to their
    /// recorded position.
    /// </summary>
    [SerializeField]
    PlayerCharacterSpawnPoint overrideFailSpawnPoint;
    
    /// <summary>
    /// Used when the finishing player is in completedControllers, that is, when they finished all
    /// laps.
    /// </summary>
    [SerializeField]
    PlayerCharacterSpawnPoint overrideSuccessSpawnPoint;

    RaceJobTrack track;
    /// <summary>
    /// Index of the final child node of the track. That node acts as the lap line and the finish.
    /// The value stays 0 when there is no track.
    /// </summary>
    short lastNodeIndex;
    JobMissionTimer jobTimer;
    RaceJobMissionStartCountdown startCountdown;
    
    protected override void Awake()
    {
        base.Awake();

        // With no start points the limit is 0. StartJob also fails the job in that case.
        SetMaxPlayers((uint)(playerStartPoints ? playerStartPoints.childCount : 0));
        track = GetComponentInChildren<RaceJobTrack>();
        
        if(track)
        {
            track.onPlayerReachedNodeIndex += OnPlayerReachedNodeIndex;
            // Cached once here, so nodes added to the track later are not counted as the finish.
            lastNodeIndex = track.GetLastNodeIndex();
        }

        jobTimer = GetComponent<JobMissionTimer>();
        startCountdown = GetComponent<RaceJobMissionStartCountdown>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_NODE = networkObject.RegisterRPC(ClientDisplayNode);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        SetRacersIndestructable(false);
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();
    }
    
    /// <summary>
    /// Advances a racer only when the node they hit is exactly their expected next node, so skipped
    /// or repeated nodes are ignored. For example, with 5 nodes (last index 4) and laps = 2,
    /// hitting node 4 on lap 1 sets lap to 2 and next to 0. Hitting node 4 again on lap 2 completes
    /// the job.
    /// </summary>
    void OnPlayerReachedNodeIndex(int nodeIndex, PlayerCharacter character)
    {
        // Track hits are raised on every peer, but only the server keeps race stats.
        if(networkObject == null || networkObject.IsServer() == false)
            return;
        
        /// Check
        if(playerRaceStat.TryGetValue(character.GetPlayerController(), out RaceJobPlayerStat stat) &&
           stat.nextNodeIndex == nodeIndex &&
           stat.lap <= laps)
        {
            /// Start of a new lap?
            if(stat.nextNodeIndex == lastNodeIndex)
            {
               // On completion, nextNodeIndex and lap are left as they are, and the rest of this
               // handler still runs for the finishing player.
               if(stat.lap == laps)
               {
                   /// Success!
                   ServerJobCompleted(character.GetPlayerController());   
               }
               else
               {
                   stat.lap += 1;
                   // Node 0 is the first node after the lap line.
                   stat.nextNodeIndex = 0;
               }
            }
            else
            {
                stat.nextNodeIndex++;
            }
           
            /// Server timestep
            HawkNetworkManager netManager = HawkNetworkManager.DefaultInstance;
            if(netManager)
            {
                // Without a network manager, the previously stored timestep is passed to the timer
                // unchanged.
                stat.timestep = netManager.GetTimestep();   
            }
            
            /// Move on and display next node
            ClientUpdateCurrentNode(character.GetPlayerController());
            
            
            /// Update timer
            if(jobTimer)
            {
                // The timer is given the moment of this checkpoint for this racer.
                jobTimer.SetStartTimestep(character.GetPlayerController(), stat.timestep);
            }
        }
    }

    /// <summary>
    /// Sets up the race on the server in order: it freezes racers, records start positions, spawns
    /// vehicles, sends the initial node display, and then starts the countdown with the timer
    /// paused.
    /// </summary>
    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        /// Bad setup
        if(defaultVehicle == false ||
           playerStartPoints == false ||
           controllers.Count > playerStartPoints.childCount)
        {
            // Fails when there is no vehicle prefab, no start points, or more racers than start
            // slots.
            ServerJobFailed("Job not setup properly");
            return;
        }

        // Vehicles spawn through a callback and may not be in racerVehicles yet; the spawn
        // callback applies this same state to them.
        SetRacersAllowedMovement(false);
        // Same caveat as above: vehicles not yet spawned are not in racerVehicles. The spawn
        // callback applies bUseIndestructableSystem to them directly.
        SetRacersIndestructable(true);
        
        for(int i=0; i<controllers.Count; ++i)
        {
            /// Get default stats
            Transform controllerTransform = controllers[i].GetPlayerTransform();
            // Only controllers that have a transform get a stat. A racer without one is ignored by
            // node hits and is sent no node RPC.
            if(controllerTransform)
            {
                playerRaceStat.Add(controllers[i], new RaceJobPlayerStat(controllerTransform.position,
                    controllerTransform.rotation));
            }

            /// Spawn vehicles
            PlacePlayerInVehicleAtPoint(controllers[i], playerStartPoints.GetChild(i));
            
            /// Update vehicles / nodes
            ClientUpdateCurrentNode(controllers[i], true);
        }
        
        /// start countdown
        if(startCountdown)
        {
            startCountdown.StartCoundown();
            // The finished event comes later from the countdown's Update, so subscribing after
            // starting it still catches it.
            startCountdown.onCountdownFinished += OnStartCountdownFinished;
        }
        
        if(jobTimer)
        {
            // The race timer stays stopped until OnStartCountdownFinished starts it.
            jobTimer.ServerSetRunning(false, false);
        }
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);
        // Unsubscribed in ServerJobFinished, so a player who is already out of the job doesn't
        // trigger QuitJob again.
        playerController.onServerPlayerDestroyed += OnServerPlayedDestroyed;
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        // ServerJobFinished checks this list to choose between the success and fail spawn points.
        completedControllers.Add(playerController);
        base.ServerJobCompleted(playerController);
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);
        playerController.onServerPlayerDestroyed -= OnServerPlayedDestroyed;

        /// Remove racing stats
        RaceJobPlayerStat stat = null;
        // The stat is read before it is removed, so the recorded start position stays available
        // for the teleport below.
        playerRaceStat.TryGetValue(playerController, out stat);
        playerRaceStat.Remove(playerController);

        if (playerRaceStat != null)
            playerRaceStat.Remove(playerController);

        PlayerCharacterSpawnPoint overrideSpawnPoint =
            completedControllers.Contains(playerController) ? overrideSuccessSpawnPoint : overrideFailSpawnPoint;
        
        
        if(racerVehicles.TryGetValue(playerController, out PlayerVehicle vehicle))
        {
            racerVehicles.Remove(playerController);

            ActionEnterExitInteract interactor = vehicle.GetActionEnterExitInteract();
            if(interactor)
            {
                // Reads as (jobDispensor && bTeleportPlayerBackWhenFinished) ||
                // overrideSpawnPoint. The same condition decides the teleport below.
                if((jobDispensor) && bTeleportPlayerBackWhenFinished ||
                   overrideSpawnPoint)
                {
                    /// Evacutate all
                    interactor.RequestExit(playerController);
                }
                interactor.EvacuateAll(true);
                
                // Makes the vehicle non-interactable so no one can climb back in before it
                // vanishes.
                interactor.SetInteractable(false);
            }

            if ((jobDispensor) && bTeleportPlayerBackWhenFinished ||
                overrideSpawnPoint)
            {
                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    // An override spawn point that has a transform takes priority. Otherwise the
                    // player goes back to the position and rotation recorded at StartJob, if one
                    // was recorded.
                    if (overrideSpawnPoint &&
                        overrideSpawnPoint.GetSpawnTransform())
                    {
                        BaseGamemode gamemode =
                            UnitySingleton<GameInstance>.Instance
                                .GetGamemode();
                        if (gamemode)
                        {
                            gamemode.RespawnPlayerCharacter(playerController,
                                overrideSpawnPoint, true);
                        }
                    }
                    else if (stat != null)
                    {
                        playerCharacter.SetPlayerPositionAndRotation(
                            stat.playerDefaultPosition,
                            stat.playerDefaultRotation, true);
                    }
                }
            }

            /// Destroy the vehicle
            vehicle.SetIndestructable(this, false);
            // The vehicle was already removed from racerVehicles, so if its destroy callback
            // fires, OnRacerDestroyed finds no entry and does not fail the player again.
            VanishComponent.VanishAndDestroy(vehicle.gameObject);
        }
    }

    void OnServerPlayedDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        // Losing the player character takes that player out of the race.
        QuitJob(playerController);
    }

    void OnStartCountdownFinished()
    {
        if(jobTimer)
        {
            jobTimer.ServerSetRunning(true, true);
        }
        
        // Unlocks every spawned racer and stores the state, so any vehicle spawned afterwards
        // starts unlocked.
        SetRacersAllowedMovement(true);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        
        /// Hide any race components
        if(track)
        {
            // With no indices passed, every node is hidden for this player.
            track.DisplayNode(playerController);
        }
    }

    /// <summary>
    /// Computes up to three upcoming node indices for a racer, wrapping past the end, and sends
    /// them to the owning client. On the final lap, indices that wrapped back are dropped, and the
    /// last node is moved into the finish slot. For example, with 5 nodes, laps = 2 and next = 3 on
    /// lap 2: second = 4 and third = 0. Third is below current, so it becomes -1. Second equals the
    /// last node, so finish = 4 and second = -1.
    /// </summary>
    void ClientUpdateCurrentNode(PlayerController playerController, bool bInitial = false)
    {
       if(track == false)
           return;
       
       if(playerRaceStat.TryGetValue(playerController, out RaceJobPlayerStat stat))
       {
           short nodeCount = track.GetNodeCount();
           short currentNode = (short)stat.nextNodeIndex;
           short secondNode = (short)(currentNode + 1);
           
           // Outside the final lap, lookahead wraps to node 0, which starts the next lap.
           if(secondNode >= nodeCount)
               secondNode = 0;

           short thirdNode = (short)(secondNode + 1);
           if (thirdNode >= nodeCount)
               thirdNode = 0;

           short finishNode = -1;
           
           /// Count down tracks
           if (stat.lap == laps)
           {
               // A lookahead index below the current one has wrapped into a lap that will never be
               // run.
               if (secondNode < currentNode)
               {
                   secondNode = -1;
               }

               if (thirdNode < currentNode)
               {
                   thirdNode = -1;
               }

               // Only one slot is converted: whichever of third, second or current holds the last
               // node, checked in that order.
               if (thirdNode == lastNodeIndex)
               {
                   finishNode = lastNodeIndex;
                   thirdNode = -1;
               }
               else if (secondNode == lastNodeIndex)
               {
                   finishNode = lastNodeIndex;
                   secondNode = -1;
               }
               else if (currentNode == lastNodeIndex)
               {
                   finishNode = lastNodeIndex;
                   currentNode = -1;
               }
           }

           // Goes only to the connection that owns this controller. The argument order must match
           // the reads in ClientDisplayNode, and bInitial suppresses the checkpoint sound.
           networkObject.SendRPC(RPC_CLIENT_UPDATE_NODE, playerController.networkObject.GetOwner(), 
               currentNode, secondNode, thirdNode, finishNode, playerController.networkObject.GetNetworkID(), bInitial);
       }
    }

    /// <summary>
    /// Spawns a racer vehicle at the given point and seats the player in it. Setup happens in the
    /// spawn callback, so racerVehicles is filled only after the spawn completes.
    /// </summary>
    void PlacePlayerInVehicleAtPoint(PlayerController playerController, Transform startPoint)
    {
        if (playerController == false ||
            startPoint == false)
            return;
        
        /// Spawn, on server's authority, a default vehicle
        PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
        if (interactor)
        {
            if(interactor.HasEnteredAction())
            {
                // Takes the player out of whatever they are currently in before the new vehicle
                // asks them to enter.
                interactor.GetEnteredAction().RequestExit(playerController);
            }
            
            NetworkPrefab.SpawnNetworkPrefab
            (defaultVehicle.gameObject, x =>
                {
                    PlayerVehicle playerVehicle = x as PlayerVehicle;
                    // The callback only proceeds when the spawned behaviour is a PlayerVehicle.
                    // Otherwise the player gets no vehicle and no racerVehicles entry.
                    if (playerVehicle)
                    {
                        /// Setup vehicle
                        playerVehicle.onDestroy.AddCallback(OnRacerDestroyed);

                        /// Enter
                        ActionEnterExitInteract interactor = playerVehicle.GetActionEnterExitInteract();
                        if (interactor)
                        {
                            interactor.RequestEnter(playerController);
                        }
                        
                        /// Colours
                        if (bRandomVehicleColors)
                        {
                            playerVehicle.gameObject.AddComponent<PlayerVehicleCustomizeColourRnd>();
                        }
                        
                        /// Add to dictionary
                        racerVehicles.Add(playerController, playerVehicle);
                        // Applies the current movement state, which covers vehicles that spawn
                        // after the countdown has already ended.
                        playerVehicle.SetLockMovement(this, !bRacersAllowedMovement);
                        playerVehicle.SetIndestructable(this, bUseIndestructableSystem);
                    }
                },
                startPoint.position,
                startPoint.rotation);
        }
    }

    /// <summary>
    /// Looks up the controller that owns the destroyed vehicle and fails its job. Vehicles already
    /// removed in ServerJobFinished are not found.
    /// </summary>
    void OnRacerDestroyed(HawkNetworkBehaviour vehicle)
    {
        /// Get associated controller
        foreach(KeyValuePair<PlayerController, PlayerVehicle> pair in racerVehicles)
        {
            if(pair.Value == vehicle && 
               pair.Key)
            {
               ServerJobFailed(pair.Key, "Vehicle Destroyed");
               break;
            }
        }
    }
    
    /// <summary>
    /// Reads the values in the same order as the SendRPC in ClientUpdateCurrentNode. Only the local
    /// controller's track display is updated.
    /// </summary>
    void ClientDisplayNode(HawkNetReader reader, HawkRPCInfo info)
    {
        short currentNode = reader.ReadInt16();
        short secondNode = reader.ReadInt16();
        short thirdNode = reader.ReadInt16();
        short finishNode = reader.ReadInt16();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        
        /// Is local controller
        if(playerController && playerController.IsLocal())
        {
            /// Display node
            if (track)
            {
                track.DisplayNode(playerController, currentNode, secondNode, thirdNode, finishNode);
            }

            // The initial flag is the last value in the message, and it is read only when the
            // controller is local.
            bool bInitialUpdate = reader.ReadBoolean();
            if (!bInitialUpdate)
            {
                FMODUnity.RuntimeManager.PlayOneShot(racingCheckPointSound);
            }
        }
    }

    void SetRacersAllowedMovement(bool bAllowedMovement)
    {
        // Stored so the spawn callback can apply it to vehicles that don't exist yet.
        bRacersAllowedMovement = bAllowedMovement;
        foreach (KeyValuePair<PlayerController, PlayerVehicle> pair in racerVehicles)
        {
            if (pair.Value)
            {
                pair.Value.SetLockMovement(this, !bAllowedMovement);
            }
        }
    }

    void SetRacersIndestructable(bool bIndestructable)
    {
        foreach (KeyValuePair<PlayerController, PlayerVehicle> pair in racerVehicles)
        {
            if (pair.Value)
            {
                // bUseIndestructableSystem = false keeps vehicles destructible whatever is
                // requested.
                pair.Value.SetIndestructable(this, bIndestructable && bUseIndestructableSystem);
            }
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // The race job provides no job information message.
        return null;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        
        Gizmos.color = Color.blue;
        if (playerStartPoints != null)
            foreach (Transform child in playerStartPoints)
            {
                if (child)
                {
                    // Raised half a unit, so the unit cube sits on the start point instead of
                    // being centred on it.
                    Gizmos.DrawWireCube(child.position + Vector3.up * 0.5f, Vector3.one);
                }
            }
    }
}
