/*
 * Drives an AI road vehicle along a chain of road nodes and manages the NPC passengers riding in
 * it. Each tick, SimulateVehicle adds up acceleration, steering and brake from node following,
 * then from the sensors, and passes the result to the movement component. On the server it spawns
 * NPCs into random seats and reseats them as players enter or leave. A hit from a player-driven
 * vehicle can start a timed road rage chase. The vehicle registers with TrafficManager while
 * enabled, and it can hand its AI and passengers to a replacement vehicle when destroyed.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class PlayerVehicleRoadAI : MonoBehaviour
{
    /// <summary>
    /// The speed constants are compared against GetCurrentSpeed when braking, and 30 is also used
    /// as the normal top speed in SimulateVehicleMovement.
    /// </summary>
    private const float DistanceSensorBeforeBrakeFar = 20f;
    private const float DistanceSensorBeforeBrakeFullBrake = 2f;
    private const float DistanceSensorBeforeBrakeClose = 10f;
    private const float DistanceSensorBeforeBrakeSpeedClose = 30f;
    private const float DistanceSensorBeforeBrakeSpeedFar = 50f;
    private const float DistanceUntillReverseLikeFrontVehicle = 20f;
    private const float DistanceUntillReverseIsFinished = 10f;
    private const float RoadRageChance = 10f;
    private const float RoadRageLastTimeMin = 20f;
    private const float RoadRageLastTimeMax = 45f;

    public Action onDestroy;

    [SerializeField]
    private RoadNodeBase targetNodeTest;

    private PlayerVehicleRoad playerVehicle;
    private PlayerVehicleRoadMovement playerVehicleMovement;
    private PlayerVehicleSensors vehicleSensors;

    // Server Only:
    private HawkNetworkObject networkObject;

    // Server Only:
    private List<PlayerNPCController> npcs = new List<PlayerNPCController>();

    private WorldDynamicObject worldDynamicObject;
    private ActionEnterExitInteract actionEnter;

    private RoadNodeBase targetNode;
    private RoadNodeBase nextNode;

    /// <summary>
    /// Set when the vehicle stalls within 2 units of a non-moving obstacle; while set, the vehicle
    /// reverses until 10 units of clearance or 2.5 s pass.
    /// </summary>
    private bool bTooCloseToObject = false;
    private float lastTooCloseTime = 0f;

    private VehicleRoadInput input;

    // The vehicle that the road rage is directed towards
    private Coroutine roadRageCoroutine;
    /// <summary>
    /// The vehicle being chased; a second collision with it ends the rage.
    /// </summary>
    private PlayerVehicle roadRageVehicle;
    private bool bRoadRage = false;
    /// <summary>
    /// Stamp of the last road rage start or stop, giving collisions a 2 s cooldown.
    /// </summary>
    private float lastRoadRageTime = 0f;

    private Coroutine destroyCoroutine = null;

    private PlayerVehicleRoadDestructable destructable;

    /// <summary>
    /// Cleared on AI components added to replacement vehicles, so OnPreDestory does not return them
    /// to the TrafficManager pool.
    /// </summary>
    private bool bIsVehicleReusedAfterDestroyed = true;
    /// <summary>
    /// Cleared when a replacement vehicle already has a driver, so it is never assigned to or made
    /// unavailable in TrafficManager.
    /// </summary>
    private bool bAssignToTrafficManager = true;

    /// <summary>
    /// These sensor results are overwritten by CheckSensors_Finish on each SimulateVehicleSensors
    /// call.
    /// </summary>
    private bool bHasSomethingFrontLeftCorner = false;
    private bool bHasSomethingFrontRightCorner = false;
    private bool bHasSomethingFront = false;
    private float closestDistance = 0f;
    private PlayerVehicleRoadMovement frontVehicleMovement;

    private Collider hitObject = null;
    private Vector3 hitPoint = Vector3.zero;

    private void Awake()
    {
        playerVehicle = GetComponent<PlayerVehicleRoad>();
        playerVehicle.onVehicleDestroyed += OnVehicleDestroyed;

        playerVehicleMovement = GetComponent<PlayerVehicleRoadMovement>();
        vehicleSensors = GetComponent<PlayerVehicleSensors>();
        // Turns off the movement component's own fixed-update stepping; SimulateVehicle gives it
        // input through SimulateVehicleInput instead.
        playerVehicleMovement.SetFixedUpdate(false);

        actionEnter = GetComponent<ActionEnterExitInteract>();
        actionEnter.onDriverChanged += OnDriverChanged;
        actionEnter.onPlayerEntered += OnPlayerEntered;
        actionEnter.onPlayerExited += OnPlayerExited;

        worldDynamicObject = GetComponent<WorldDynamicObject>();
        worldDynamicObject.onPreDestory += OnPreDestory;
        // The vehicle stays in its scene while AI-driven; OnDriverChanged turns chunk-based scene
        // moves back on once someone drives.
        worldDynamicObject.SetMoveSceneOnChunkChanged(false);

        destructable = GetComponent<PlayerVehicleRoadDestructable>();
        if(destructable)
        {
            destructable.onServerDestructableVehicleReplaced += OnServerDestructableVehicleReplaced;
        }

        networkObject = playerVehicle.networkObject;
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void OnVehicleDestroyed(PlayerVehicle playerVehicle)
    {
        ReplaceAllNpcsWithSpawnedDynamicNPCs();
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    public void ReplaceAllNpcsWithSpawnedDynamicNPCs()
    {
        if(npcs != null && npcs.Count > 0)
        {
            foreach(PlayerNPCController npcController in npcs)
            {
                PlayerNPCVehicle.ReplaceWithSpawnedDynamicNPC(npcController);
            }

            // Clearing the list keeps OnDestroy from also destroying the network objects of NPCs
            // that were just replaced.
            npcs.Clear();
        }
    }

    private void OnDestroy()
    {
        if (actionEnter)
        {
            actionEnter.onDriverChanged -= OnDriverChanged;
            actionEnter.onPlayerEntered -= OnPlayerEntered;
            actionEnter.onPlayerExited -= OnPlayerExited;
        }

        // Only the server owns the passenger network objects, so only it destroys them along with
        // this component.
        if (networkObject != null && networkObject.IsServer())
        {
            foreach (PlayerNPCController controller in npcs)
            {
                controller.networkObject.Destroy();
            }
        }
            
        if(worldDynamicObject)
        {
            worldDynamicObject.onPreDestory -= OnPreDestory;
        }

        if(TrafficManager.InstanceExists)
        {
            // Vehicles flagged for the traffic manager are marked unavailable before being
            // unassigned, so the manager stops treating them as free.
            if(bAssignToTrafficManager)
                TrafficManager.Instance.MakeUnavaliable(this);

            TrafficManager.Instance.Unassign(this);
        }

        if(playerVehicleMovement)
        {
            playerVehicleMovement.Reset();
        }

        if(destructable)
        {
            destructable.onServerDestructableVehicleReplaced -= OnServerDestructableVehicleReplaced;
        }
        
        if(playerVehicle)
        {
            playerVehicle.RemoveNotAllowedOptimizationHandle(this);
        }

        // Listeners such as PlayerVehicleRoadAIIceCreamTruck use this callback to unhook from the
        // movement component.
        onDestroy?.Invoke();
    }

    private void Start()
    {
        // If the network object already existed in Awake, setup runs at once; otherwise it waits
        // for networkStart.
        if (networkObject != null)
        {
            OnNetworkReady();
            return;
        }

        playerVehicle.networkStart.AddCallback((HawkNetworkObject x) =>
        {
            networkObject = x;
            OnNetworkReady();

            // Toggling enabled runs OnDisable then OnEnable again now that networkObject is set,
            // which redoes traffic assignment, engine start and NPC visibility.
            enabled = false;
            enabled = true;
        });
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void OnNetworkReady()
    {
        if (networkObject.IsServer())
        {
            SpawnNPCsInVehicle();
            playerVehicle.AddNotAllowedOptimizationHandle(this); // We don't want the vehicle to be destroyed even if a client is looking away
        }
    }

    private void OnValidate()
    {
        // Assigning a node in the inspector sets it as the target immediately, for testing in the
        // editor.
        if(targetNodeTest)
        {
            SetTargetNode(targetNodeTest);
        }
    }

    private bool OnPreDestory(HawkNetworkBehaviour networkBehaviour)
    {
        // A reusable vehicle goes back to the TrafficManager pool; the method returns false for
        // such vehicles and true for those not reused.
        if(bIsVehicleReusedAfterDestroyed && TrafficManager.Instance)
        {
            TrafficManager.GetRawInstance().MakeAvaliable(this);
        }

        return !bIsVehicleReusedAfterDestroyed;
    }

    private void OnEnable()
    {
        if(playerVehicle)
        {
            // Each enable turns the engine on, which also makes this vehicle count as moving to
            // other AI sensors that check IsEngineOn.
            playerVehicle.TurnOnEngine(true);
        }

        if(playerVehicleMovement)
        {
            playerVehicleMovement.onCollisionEnter += OnVehicleCollisionEnter;
        }

        if(TrafficManager.Instance && bAssignToTrafficManager)
        {
            TrafficManager.GetRawInstance().Assign(this);
        }

        // Passengers are shown and hidden together with the AI, matching OnDisable.
        foreach(PlayerNPCController controller in npcs)
        {
            if(controller)
            {
                VanishComponent.SetVisible(controller.gameObject, true);
            }
        }
    }

    private void OnDisable()
    {
        if(TrafficManager.InstanceExists)
        {
            TrafficManager.GetRawInstance().Unassign(this);
        }

        if(playerVehicleMovement)
        {
            playerVehicleMovement.onCollisionEnter -= OnVehicleCollisionEnter;
        }

        foreach (PlayerNPCController controller in npcs)
        {
            if (controller)
            {
                VanishComponent.SetVisible(controller.gameObject, false);
            }
        }
    }

    /// <summary>
    /// Retry path for SpawnNPCsInVehicle: it unsubscribes itself first, so it fires only once even
    /// if the prefab is still missing.
    /// </summary>
    private void OnPersistentContentLoaded()
    {
        PersistentContentManager.Instance.onLoaded -= OnPersistentContentLoaded;

        SpawnNPCsInVehicle();
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void SpawnNPCsInVehicle()
    {
        // The !this check covers a component destroyed before a deferred onLoaded callback reaches
        // it.
        if (networkObject == null || !networkObject.IsServer() || !this)
            return;

        if (npcs.Count > 0) // We already filled the npcs list somehow
            return;

        PlayerNPCVehicle prefab = PersistentContentManager.Instance.GetDefaultPlayerNPCVehiclePrefab();
        if (prefab == null)
        {
            // The NPC prefab is not loaded yet, so spawning is retried from
            // OnPersistentContentLoaded.
            PersistentContentManager.Instance.onLoaded += OnPersistentContentLoaded;
            return;
        }

        ActionEnterExitInteract actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
        {
            PlayerSeat[] seats = actionInteract.GetSeats();
            if (seats != null && seats.Length > 0)
            {
                // The integer Random.Range excludes its upper bound, so 4 seats give 1 to 3 NPCs
                // in seats 0 to count-1; one seat gives Range(1,1), which returns 1.
                for (int count = UnityEngine.Random.Range(1, seats.Length), i = 0; i < count; ++i)
                {
                    if (seats[i])
                    {
                        // A copy of i is captured because the spawn callback runs later, after the
                        // loop has moved on.
                        int seatIndex = i;
                        NetworkPrefab.SpawnNetworkPrefab(prefab.gameObject, (HawkNetworkBehaviour npcNetworkBehaviour) =>
                        {
                            // The spawn finishes asynchronously, so the vehicle may be gone by
                            // then; spawned objects without PlayerNPCVehicle are destroyed.
                            if (npcNetworkBehaviour != null && this && gameObject)
                            {
                                PlayerNPCVehicle playerNPCVehicle = npcNetworkBehaviour.GetComponent<PlayerNPCVehicle>();
                                if (playerNPCVehicle)
                                {
                                    NPCSetup(playerNPCVehicle, true, actionInteract, seatIndex);
                                }
                                else
                                {
                                    npcNetworkBehaviour.networkObject.Destroy();
                                }
                            }
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void ServerUpdateNPCSeats()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        ActionEnterExitInteract interaction = GetComponent<ActionEnterExitInteract>();
        if (!interaction)
            return;

        // Reseats the existing NPCs in order into free passenger seats, then replaces any NPCs
        // left over. Example: 3 NPCs and free seats 1 and 3 give NPC 0 seat 1 and NPC 1 seat 3,
        // and NPC 2 is replaced.
        int npcCount = npcs.Count;
        int passengerSeats = interaction.GetSeatCount();

        int currentNpcIndex = 0;
        if (passengerSeats > 0 && npcCount > 0)
        {
            // start with 1. assume driver seat is at 0
            for (int i = 1; i < passengerSeats; ++i)
            {
                PlayerSeat seat = interaction.GetSeat(i);

                if (seat != null && !seat.IsVehicleSeatOccupied())
                {
                    if (npcs[currentNpcIndex])
                    {
                        NPCAnimation animation = new NPCAnimation();
                        animation.Set(seat);

                        npcs[currentNpcIndex].SetAnimation(animation, true);

                        PlayerNPCVehicle playerNPCVehicle = npcs[currentNpcIndex].GetComponent<PlayerNPCVehicle>();
                        if (playerNPCVehicle)
                        {
                            playerNPCVehicle.AttachToVehicleSeat(playerVehicle, interaction, i);
                        }
                    }

                    // The index advances even when the list entry is null, so a missing NPC still
                    // uses up a free seat.
                    currentNpcIndex++;
                    if (currentNpcIndex >= npcCount)
                        break;
                }
            }
        }

        // Remove those npcs who do not have any empty seats to sit in
        for (int i = npcCount - 1; i >= currentNpcIndex; --i)
        {
            if (npcs[i])
            {
                PlayerNPCVehicle.ReplaceWithSpawnedDynamicNPC(npcs[i]);
                npcs.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void NPCSetup(PlayerNPCVehicle playerNPCVehicle, bool bRandomClothes, ActionEnterExitInteract actionEnterExitInteract, int seatIndex)
    {
        // A seat index outside the new seat range, which can happen when moving to a replacement
        // vehicle with fewer seats, destroys the NPC instead.
        if (actionEnterExitInteract.GetSeatCount() > seatIndex)
        {
            // Setup NPC animation
            PlayerSeat seat = actionEnterExitInteract.GetSeat(seatIndex);

            NPCAnimation animation = new NPCAnimation();
            animation.Set(seat);

            PlayerNPCController npcController = playerNPCVehicle.GetPlayerNPCController();
            if (npcController)
            {
                npcController.SetAnimation(animation, true);
                playerNPCVehicle.AttachToVehicleSeat(playerVehicle, actionEnterExitInteract, seatIndex);

                if (bRandomClothes)
                {
                    npcController.gameObject.AddComponent<CharacterNPCRandomClothes>();
                }

                // Only NPCs that have a controller are tracked, so later reseating and cleanup
                // never see the others.
                npcs.Add(npcController);
            }
        }
        else
        {
            HawkNetworkBehaviour networkBehaviour = playerNPCVehicle.GetComponent<HawkNetworkBehaviour>();
            if (networkBehaviour)
            {
                networkBehaviour.networkObject.Destroy();
            }
        }
    }

    /// <summary>
    /// Starts the sensor checks whose results SimulateVehicleSensors later reads with
    /// CheckSensors_Finish, so this is meant to run before SimulateVehicle.
    /// </summary>
    public void StartCheckingSensors()
    {
        if (vehicleSensors)
        {
            vehicleSensors.CheckSensors_Start();
        }
    }

    public void SimulateVehicle()
    {
        float addAcceleration = 0f;
        float addedSteering = 0f;
        bool bBrake = false;

        float currentSpeed = playerVehicleMovement.GetCurrentSpeed();
        // Movement runs first and the sensors adjust its result, so obstacle braking and reversing
        // take priority over node following.
        SimulateVehicleMovement(currentSpeed, ref addAcceleration, ref addedSteering, ref bBrake);
        SimulateVehicleSensors(currentSpeed, ref addAcceleration, ref addedSteering, ref bBrake);

        input.acceleration = addAcceleration;
        // Steering can add up beyond the range: node steering goes up to 3 and corner sensors add
        // another ±1, so it is clamped here.
        input.steering = Mathf.Clamp(addedSteering, -1f, 1f);
        if (bBrake)
        {
            // Braking at speed pushes against the current direction: a speed of 12 gives
            // acceleration -1 and a speed of -3 gives +1. Below 1 the handbrake holds the vehicle
            // instead.
            if(Mathf.Abs(currentSpeed) > 1f)
            {
                input.bHandbrake = false;
                input.acceleration = -Mathf.Sign(currentSpeed);
            }
            else
            {
                input.bHandbrake = true;
            }

        }
        else
        {
            input.bHandbrake = false;
        }

        playerVehicleMovement.SimulateVehicleInput(input);
    }

    private void SimulateVehicleMovement(float currentSpeed, ref float acceleration, ref float steering, ref bool bBrake)
    {
        Transform pivot = playerVehicle.GetPivotTransform();
        if (pivot && targetNode)
        {
            Vector3 direction = (targetNode.transform.position - pivot.position);
            // Distances are compared squared: 6*6 is the arrival radius and 30*30 the slowing
            // radius.
            float sqrMag = direction.sqrMagnitude;

            direction.Normalize();

            RoadNodeBase targetNextNode = targetNode.GetNextNode();
            // The chain continues only if the next node exists and allows movement onto it;
            // otherwise the vehicle brakes at the current target and stays there.
            bool bMoveToNextNode = targetNextNode && targetNextNode.CanMoveToNode();

            Road currentRoad = targetNode.GetParentRoad();
            Road targetRoad = currentRoad;

            if (bMoveToNextNode)
            {
                targetRoad = targetNextNode.GetParentRoad();
            }

            if (currentRoad)
            {
                // Raging vehicles use the default top speed; otherwise the cap is 30 MPH, reusing
                // the speed constant.
                if(bRoadRage)
                {
                    playerVehicleMovement.SetTopSpeedMPHDefault();
                }
                else
                {
                    playerVehicleMovement.SetTopSpeedMPH(DistanceSensorBeforeBrakeSpeedClose);
                }
            }


            if (sqrMag >= 6f * 6f)
            {
                float forwardDot = Vector3.Dot(direction, pivot.forward);
                if (forwardDot >= 0f)
                {
                    acceleration = 1f;

                    // At the end of the chain the vehicle slows above speed 30 within 30 units.
                    // When the next node is on another road, it slows above 20 within 30 units
                    // before the switch.
                    if (!bMoveToNextNode)
                    {
                        if (sqrMag < 30f * 30f && currentSpeed > DistanceSensorBeforeBrakeSpeedClose)
                        {
                            acceleration = -1f;
                        }
                    }
                    else
                    {
                        if (targetRoad != currentRoad && sqrMag < (30f * 30f) && currentSpeed > DistanceSensorBeforeBrakeFar)
                        {
                            acceleration = -1f;
                        }
                    }
                }
                else if (sqrMag > (2f * 2f))
                {
                    acceleration = 1f;
                }
                else
                {
                    acceleration = -1f;
                }

                Vector3 localTarget = pivot.InverseTransformPoint(targetNode.transform.position);
                // localTarget.x / magnitude is the sideways share of the direction to the target,
                // scaled by 3. A target 10 right and 10 ahead gives 10/14.14*3 ≈ 2.12, which
                // SimulateVehicle clamps to 1.
                steering = (localTarget.x / localTarget.magnitude) * 3f;

                // Turning hard (|steering| ≥ 0.5, about 10° off-axis) at speed 15 or more makes
                // the vehicle decelerate instead of accelerate.
                if (forwardDot >= 0f && currentSpeed >= 15f && Mathf.Abs(steering) >= 0.5f)
                {
                    acceleration = -1f;
                }
            }
            else
            {
                // Within 6 units the node counts as reached: the vehicle brakes and, if allowed,
                // targets the next node, so it moves on during the following tick.
                bBrake = true;

                if (bMoveToNextNode)
                {
                    SetTargetNode(targetNextNode);
                }
            }
        }
    }

    private void OnServerDestructableVehicleReplaced(PlayerVehicleDestructable destructable, HawkNetworkBehaviour newVehicle)
    {
        // The replacement vehicle gets its own AI; AddComponent runs its Awake and OnEnable at
        // once, so it is already assigned to TrafficManager here.
        PlayerVehicleRoadAI playerVehicleAI = newVehicle.gameObject.AddComponent<PlayerVehicleRoadAI>();
        if(playerVehicleAI)
        {
            playerVehicleAI.bIsVehicleReusedAfterDestroyed = false;

            // Check if there is anyone inside the car, if so re-add them to the new vehicle
            ActionEnterExitInteract myAction = GetComponent<ActionEnterExitInteract>();
            ActionEnterExitInteract newAction = playerVehicleAI.GetComponent<ActionEnterExitInteract>();
            if(newAction && myAction)
            {
                for(int i=0; i<npcs.Count; i++)
                {
                    PlayerNPCVehicle playerNPCVehicle = npcs[i].GetComponent<PlayerNPCVehicle>();
                    // Each NPC keeps the seat index it had in the old vehicle; random clothes are
                    // not added again because the NPCs already have theirs.
                    int seatIndex = myAction.GetSeatIndex(playerNPCVehicle.GetActiveSeat());

                    playerVehicleAI.NPCSetup(npcs[i].GetComponent<PlayerNPCVehicle>(), false, newAction, seatIndex);
                }

                // If a player drives either vehicle, the new AI is taken back out of traffic and
                // its movement reset so that AI input does not drive it.
                if(myAction.GetDriverController() || newAction.GetDriverController())
                {
                    playerVehicleAI.bAssignToTrafficManager = false;

                    TrafficManager.Instance.Unassign(playerVehicleAI);

                    PlayerVehicleRoadMovement playerVehicleMovement = playerVehicleAI.GetComponent<PlayerVehicleRoadMovement>();
                    if(playerVehicleMovement)
                    {
                        playerVehicleMovement.Reset();
                    }
                }

                // Clearing the list hands the NPCs over, so this component's OnDestroy no longer
                // destroys their network objects.
                npcs.Clear();
            }

            // Find closest node when done
            RoadNodeBase closestNode = TrafficManager.Instance.GetClosestNode(playerVehicleAI.transform.position);
            if(closestNode)
            {
                playerVehicleAI.SetTargetNode(closestNode);
            }
        }
    }

    private void SimulateVehicleSensors(float currentSpeed, ref float acceleration, ref float steering, ref bool bBrake)
    {
        if (vehicleSensors)
        {
            vehicleSensors.CheckSensors_Finish(out bHasSomethingFront, out bHasSomethingFrontLeftCorner, out bHasSomethingFrontRightCorner, out closestDistance, out hitObject, out hitPoint);
            if(hitObject)
            {
                // The hit collider or one of its parents may belong to another road vehicle, whose
                // engine and reversing state are checked below.
                frontVehicleMovement = hitObject.GetComponentElseParent<PlayerVehicleRoadMovement>();
            }
            else
            {
                frontVehicleMovement = null;
            }

            // Steering away from blocked corners: a left-corner hit adds +1 and a right-corner hit
            // adds -1, and both together cancel out.
            if (bHasSomethingFrontLeftCorner)
            {
                steering += 1f;
            }

            if (bHasSomethingFrontRightCorner)
            {
                steering -= 1f;
            }

            bool bIsFrontVehicleMoving = frontVehicleMovement && frontVehicleMovement.GetPlayerVehicleRoad().IsEngineOn();

            // Hits on a vehicle with its engine off, or on anything that is not a vehicle, count
            // as static obstacles.
            if (bHasSomethingFront)
            {
                if (bIsFrontVehicleMoving)
                {
                    // In road rage, moving vehicles ahead never cause braking. Otherwise there are
                    // three tiers: at 2 units or less always brake, under 10 at speed 30 or more,
                    // and under 20 at speed 50 or more.
                    if(!bRoadRage)
                    {
                        if (closestDistance <= DistanceSensorBeforeBrakeFullBrake)
                        {
                            acceleration = 0f;
                            bBrake = true;
                        }
                        else if (closestDistance < DistanceSensorBeforeBrakeClose && currentSpeed >= DistanceSensorBeforeBrakeSpeedClose)
                        {
                            acceleration = 0f;
                            bBrake = true;
                        }
                        else if (closestDistance < DistanceSensorBeforeBrakeFar && currentSpeed >= DistanceSensorBeforeBrakeSpeedFar)
                        {
                            acceleration = 0f;
                            bBrake = true;
                        }
                    }


                }
                else
                {
                    // The 2.5 s check limits how often a new reverse manoeuvre can start.
                    if (closestDistance < 2f && Time.time - lastTooCloseTime >= 2.5f)
                    {
                        bTooCloseToObject = true;
                        lastTooCloseTime = Time.time;
                    }

                    // Reversing with mirrored steering lasts until 10 units of clearance or 2.5 s
                    // after it began, whichever comes first.
                    if (bTooCloseToObject && closestDistance < DistanceUntillReverseIsFinished)
                    {
                        acceleration = -1f;
                        steering = -steering;

                        if (Time.time - lastTooCloseTime >= 2.5f)
                        {
                            lastTooCloseTime = Time.time;
                            bTooCloseToObject = false;
                        }
                    }
                    else
                    {
                        bTooCloseToObject = false;
                    }
                }
            }


            // If a vehicle within 20 units ahead is reversing, this one backs up too, overriding
            // any brake set above.
            if (bIsFrontVehicleMoving && closestDistance < DistanceUntillReverseLikeFrontVehicle && frontVehicleMovement.IsReversing())
            {
                bBrake = false;
                acceleration = -1f;
                steering = -steering;
            }
        }
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void StartRoadRage(PlayerVehicle playerVehicle)
    {
        lastRoadRageTime = Time.time;
        roadRageVehicle = playerVehicle;

        // Resetting the horn gives the coroutine a known starting state for its toggling.
        input.bHorn = false;

        // Starting a new rage replaces any running one, so only one chase coroutine exists at a
        // time.
        if (roadRageCoroutine != null)
        {
            StopCoroutine(roadRageCoroutine);
            roadRageCoroutine = null;
        }

        roadRageCoroutine = StartCoroutine(StartRoadRageEnumerator(playerVehicle));

        bRoadRage = true;
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private void StopRoadRage()
    {
        input.bHorn = false;

        if (roadRageCoroutine != null)
        {
            StopCoroutine(roadRageCoroutine);
            roadRageCoroutine = null;
        }

        roadRageVehicle = null;

        // Road rage drops the current target, so the vehicle goes back to the road network at the
        // nearest node.
        bRoadRage = false;

        if (TrafficManager.Instance)
        {
            RoadNodeBase closestNode = TrafficManager.Instance.GetClosestNode(transform.position);
            if(closestNode)
            {
                SetTargetNode(closestNode);
            }
        }
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private IEnumerator StartRoadRageEnumerator(PlayerVehicle playerVehicle)
    {
        float timeTillDone = UnityEngine.Random.Range(RoadRageLastTimeMin, RoadRageLastTimeMax);
        float time = Time.time;

        // A RoadNode is put on the chased vehicle itself, so SimulateVehicleMovement steers toward
        // it like any other target.
        RoadNode node = playerVehicle.gameObject.GetOrAddComponent<RoadNode>();
        if(node)
        {
            SetTargetNode(node);
        }

        float lastHornTime = 0f;
        float hornInterval = 0f;

        // The chase lasts a random 20 to 45 s. During it the horn switches state at random 0.2 to
        // 1 s intervals, and the first switch happens on the first frame because lastHornTime
        // starts at 0.
        while (Time.time - time < timeTillDone)
        {
            yield return null;

            if(Time.time - lastHornTime >= hornInterval)
            {
                lastHornTime = Time.time;
                hornInterval = UnityEngine.Random.Range(0.2f, 1f);
                input.bHorn = !input.bHorn;
            }
        }

        input.bHorn = false;

        StopRoadRage();
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        // Both entering and leaving can change which passenger seats are free, so the NPCs are
        // reseated each time.
        ServerUpdateNPCSeats();

        if(destroyCoroutine != null)
        {
            StopCoroutine(destroyCoroutine);
            destroyCoroutine = null;
        }
    }

    private void OnPlayerExited(PlayerController controller)
    {
        ServerUpdateNPCSeats();

        if (destroyCoroutine != null)
        {
            StopCoroutine(destroyCoroutine);
            destroyCoroutine = null;
        }

        // When the last occupant leaves, a 20 s countdown starts. Anyone entering before it ends
        // cancels it.
        if(actionEnter && actionEnter.GetControllersInVehicleCount() == 0)
        {
            destroyCoroutine = StartCoroutine(DestroyWhenThereIsNoPlayersInsideIt());
        }
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // A player has taken over: the vehicle now follows chunk changes between scenes, and its
        // AI movement state and traffic assignment are dropped.
        worldDynamicObject.SetMoveSceneOnChunkChanged(true);
        playerVehicleMovement.Reset();

        if(TrafficManager.InstanceExists)
        {
            TrafficManager.GetRawInstance().Unassign(this);
        }
    }

    /// <summary>
    /// Server Only:
    /// </summary>
    private IEnumerator DestroyWhenThereIsNoPlayersInsideIt()
    {
        yield return new WaitForSeconds(20f);

        foreach(PlayerNPCController controller in npcs)
        {
            if(controller)
            {
                VanishComponent.VanishAndDestroy(controller.gameObject);
            }
        }

        if(TrafficManager.InstanceExists)
        {
            TrafficManager.Instance.Unassign(this);
        }
        // Destroy(this) removes only this component, and only at the end of the frame, so Clear
        // still runs. The empty list then keeps OnDestroy from destroying the vanished NPCs again.
        Destroy(this);

        npcs.Clear();
    }

    private void OnVehicleCollisionEnter(Collision collision)
    {
        PlayerVehicle playerVehicle = collision.gameObject.GetComponentInParent<PlayerVehicle>();
        if(playerVehicle)
        {
            // Hitting the chased vehicle ends the rage. Any other player-driven vehicle starts one
            // with a 10% chance, and both cases respect the 2 s cooldown.
            if(playerVehicle == roadRageVehicle && Time.time - lastRoadRageTime >= 2f)
            {
                lastRoadRageTime = Time.time;
                StopRoadRage();
            }
            else if(Time.time - lastRoadRageTime >= 2f && playerVehicle.GetDriverPlayerController() && UnityEngine.Random.value < 0.1f)
            {
                lastRoadRageTime = Time.time;

                StartRoadRage(playerVehicle);
            }
        }
    }

    public PlayerVehicle GetPlayerVehicle()
    {
        return playerVehicle;
    }

    public void SetTargetNode(RoadNodeBase targetNode)
    {
        this.targetNode = targetNode;
        if(targetNode)
        {
            // The next node is cached when the target is set and cleared together with it.
            nextNode = targetNode.GetNextNode();
        }
        else
        {
            nextNode = null;
        }

    }

    private void OnDrawGizmos()
    {
        if(targetNode)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(playerVehicle.GetPivotTransform().position, targetNode.transform.position);
        }
    }
}
