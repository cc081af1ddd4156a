/*
 * Runs a wood-cutting job. When a job starts, the server spawns lumber trees at random child
 * points of treeSpawnPointsParent and one random axe per player, and records each tree's network
 * ID in jobInformation so clients can add tree minimap icons. A chopped tree piece is tracked
 * until it is placed on a lumber mill saw; saws are found through GUIDComponentManager and raise
 * plank spawns, which the server tracks and announces by RPC to each player on the job. A tracked
 * plank entering planksTriggerCollider counts as delivered: it updates the plank placement display
 * and each client's objective, and it can complete the job. The reward is planksDelivered times
 * moneyPerPlank, and Cleanup destroys all trees, planks and axes when the server job finishes.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class WoodCutterJobMission : JobMission
{
    /// <summary>
    /// Byte IDs returned by RegisterRPCs; every SendRPC call below passes one of these, so they are
    /// only meaningful after registration.
    /// </summary>
    private byte RPC_CLIENT_ON_PLANKS_SPAWNED;
    private byte RPC_CLIENT_ON_PLANKS_DELIVERED;
    private byte RPC_CLIENT_ON_TREE_CHOPPED;

    /// <summary>
    /// Upper bound on trees per job, and also a delivery cap: twice this many planks completes the
    /// job, which is 24 with the default of 12.
    /// </summary>
    [SerializeField] private int maxTrees = 12;
    [SerializeField] private int moneyPerPlank = 5;
    [SerializeField] private Transform treeSpawnPointsParent;
    [SerializeField] private GameObject lumberTreePrefab;
    /// <summary>
    /// Parsed once in Awake; the resulting GUID is used in OnEnable to find saw components and to
    /// subscribe to their assignment.
    /// </summary>
    [SerializeField] private string lumberMillGUIDStr;
    [SerializeField] private string plankPlacementGUIDStr;
    [SerializeField] private ColliderTriggerEvent planksTriggerCollider;
    [SerializeField] private Sprite treeMinimapIcon;
    [SerializeField] private Sprite millSawMinimapIcon;
    [SerializeField] private GameObject[] dynamicAxePrefabs;

    /// <summary>
    /// Server-only pool of unused tree spawn points, filled once in NetworkStart. SpawnTrees
    /// removes each point it uses, so a later job on the same object draws only from the points
    /// left over.
    /// </summary>
    private List<Transform> potentailSpawnPoints;
    /// <summary>
    /// Trees of the current job, added from the spawn callbacks; SpawnTrees replaces this list on
    /// each call.
    /// </summary>
    private List<HawkNetworkBehaviour> spawnedTreeInstances;
    /// <summary>
    /// Saws currently assigned through lumberMillGUID; OnDestroy unsubscribes from and switches off
    /// every saw still listed here.
    /// </summary>
    private List<LumberMillSaw> millSaws = new List<LumberMillSaw>();
    /// <summary>
    /// Server-side planks not yet delivered. The delivery trigger only counts a plank it can remove
    /// from this list, so each plank is counted once.
    /// </summary>
    private List<HawkNetworkBehaviour> planksSpawned = new List<HawkNetworkBehaviour>();
    /// <summary>
    /// Chopped tree pieces from OnTreeChopped that have not yet been placed on a saw;
    /// DestroyAllTrees destroys whatever is left here.
    /// </summary>
    private List<HawkNetworkBehaviour> spawnedDynamicTrees = new List<HawkNetworkBehaviour>();

    private Guid lumberMillGUID;
    private Guid plankPlacementGUID;

    private LumberPlanksPlacement planksPlacement;
    /// <summary>
    /// Set by the server as deliveries happen; other peers overwrite it from the planks-delivered
    /// RPC.
    /// </summary>
    private int planksDelivered;
    /// <summary>
    /// Returned as the job information message; it carries the network IDs of the spawned trees.
    /// </summary>
    private WoodCutterJobInformation jobInformation = new WoodCutterJobInformation();

    private List<HawkNetworkBehaviour> spawnedAxes = new List<HawkNetworkBehaviour>();

    protected override void Awake()
    {
        base.Awake();

        Guid.TryParse(lumberMillGUIDStr, out lumberMillGUID);
        Guid.TryParse(plankPlacementGUIDStr, out plankPlacementGUID);

        if (planksTriggerCollider)
        {
            // The trigger may fire on any peer, but OnPlanksTriggerEnter only acts on planks in
            // planksSpawned, which only the server fills.
            planksTriggerCollider.onTriggerEnter.AddListener(OnPlanksTriggerEnter);
        }

        JobMissionTimer jobMissionTimer = GetComponent<JobMissionTimer>();
        if (jobMissionTimer)
        {
            // Lets the timer decide success on expiry; see ShouldJobCompleteWhenTimerRunsOut.
            jobMissionTimer.onTimerFinishedShouldJobSuccess = ShouldJobCompleteWhenTimerRunsOut;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Handles saws already registered when this component is enabled, then subscribes for
            // later assignments and unassignments.
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(lumberMillGUID);
            if (guidComponents != null)
            {
                for (int i = 0; i < guidComponents.Count; i++)
                {
                    OnLumberMillAssigned(guidComponents[i]);
                }
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(lumberMillGUID, OnLumberMillAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(lumberMillGUID, OnLumberMillUnassigned);


            // Only the first component with plankPlacementGUID is used here; a later assignment
            // replaces planksPlacement through the callback.
            GUIDComponent plankPlacement = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(plankPlacementGUID);
            if (plankPlacement)
            {
                OnPlankPlacementAssigned(plankPlacement);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(plankPlacementGUID, OnPlankPlacementAssigned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(lumberMillGUID, OnLumberMillAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(lumberMillGUID, OnLumberMillUnassigned);

            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(plankPlacementGUID, OnPlankPlacementAssigned);
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server spawns trees, so only it builds the spawn point list. On other peers
        // potentailSpawnPoints stays null and SpawnTrees returns at once.
        if (treeSpawnPointsParent != null && networkObject.IsServer())
        {
            potentailSpawnPoints = new List<Transform>(treeSpawnPointsParent.childCount);
            foreach (Transform potentialSpawnPoint in treeSpawnPointsParent)
            {
                potentailSpawnPoints.Add(potentialSpawnPoint);
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_PLANKS_SPAWNED = networkObject.RegisterRPC(ClientOnPlanksSpawned);
        RPC_CLIENT_ON_PLANKS_DELIVERED = networkObject.RegisterRPC(ClientOnPlanksDelivered);
        RPC_CLIENT_ON_TREE_CHOPPED = networkObject.RegisterRPC(ClientOnTreeChopped);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Unsubscribes from and switches off every saw still in millSaws, so saws left in the
        // scene stop calling back into this destroyed mission.
        for (int i = 0; i < millSaws.Count; i++)
        {
            LumberMillSaw lumberMillSaw = millSaws[i];

            if (lumberMillSaw)
            {
                lumberMillSaw.onPlankSpawned -= OnPlanksSpawned;
                lumberMillSaw.onTreePlaced -= OnTreePlaceOnMillSaw;
                lumberMillSaw.SetOn(false);
            }
        }
    }

    /// <summary>
    /// Each Destroy method checks IsServer itself, so this does nothing on other peers.
    /// </summary>
    private void Cleanup()
    {
        DestroyAllTrees();
        DestroyAllPlanks();
        DestroySpawnedAxes();
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);
        SpawnTrees();

        // Each player gets one axe, with the prefab picked independently at random and spawned one
        // unit above the player. With 3 prefabs, Range returns index 0, 1 or 2; an empty prefab
        // slot means that player gets no axe.
        if (dynamicAxePrefabs != null && dynamicAxePrefabs.Length > 0)
        {
            for (int i = 0; i < controllers.Count; i++)
            {
                int randomIndex = UnityEngine.Random.Range(0, dynamicAxePrefabs.Length);
                PlayerController playerController = controllers[i];
                if (playerController)
                {
                    Transform playerTransform = playerController.GetPlayerTransform();
                    if (playerTransform)
                    {
                        GameObject dynamicAxePrefab = dynamicAxePrefabs[randomIndex];
                        if (dynamicAxePrefab)
                        {
                            NetworkPrefab.SpawnNetworkPrefab(dynamicAxePrefab, 
                                (networkBehaviour) => 
                                {
                                    if (networkBehaviour)
                                    {
                                        // The spawn callback can run after StartJob returns, so it
                                        // checks this mission's gameObject before tracking the axe
                                        // and destroys the axe otherwise.
                                        if (this.gameObject)
                                        {
                                            spawnedAxes.Add(networkBehaviour);
                                        }
                                        else
                                        {
                                            networkBehaviour.networkObject.Destroy();
                                        }
                                    }
                                },
                                playerTransform.position + Vector3.up, 
                                Quaternion.identity,
                                null,
                                true,
                                false,
                                false,
                                true
                            );
                        }
                    }
                }
            }
        }
    }

    private void SpawnTrees()
    {
        // Returns on peers without a spawn point list and when no tree prefab is set.
        if (potentailSpawnPoints == null || !lumberTreePrefab)
        {
            return;
        }

        int spawnCount = 0;
        spawnedTreeInstances = new List<HawkNetworkBehaviour>(maxTrees);

        // spawnCount counts requested spawns, so the loop stops at maxTrees even if the spawn
        // callbacks run later; each pass also removes a point, so it stops when the points run out.
        while (spawnCount < maxTrees && potentailSpawnPoints.Count > 0)
        {
            int randomIndex = UnityEngine.Random.Range(0, potentailSpawnPoints.Count);
            Transform treeSpawnTransform = potentailSpawnPoints[randomIndex];

            if (treeSpawnTransform)
            {
                potentailSpawnPoints.RemoveAt(randomIndex);

                NetworkPrefab.SpawnNetworkPrefab(lumberTreePrefab, 
                    (treeBehaviour) => 
                    {
                        if (treeBehaviour)
                        {
                            if (this.gameObject)
                            {
                                LumberTree lumberTree = treeBehaviour as LumberTree;
                                if (lumberTree)
                                {
                                    lumberTree.onTreeChopped += OnTreeChopped;
                                }

                                // Recorded so OnClientJobInformation can show a tree icon to each
                                // player who receives the job information.
                                jobInformation.treeNetworkids.Add(treeBehaviour.networkObject.GetNetworkID());
                                spawnedTreeInstances.Add(treeBehaviour);
                            }
                            else
                            {
                                treeBehaviour.networkObject.Destroy();
                            }
                        }
                    },
                    treeSpawnTransform.position,
                    treeSpawnTransform.rotation,
                    null,
                    false,
                    true,
                    false,
                    true
                );
                spawnCount++;
            }
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        // For each tree ID, waits until that tree exists locally. One MinimapIcon per tree is
        // created hidden and reused, and each player is shown it separately; for example, two
        // players on the job share one icon per tree. The player is checked again because it may
        // have gone while waiting.
        for (int i = 0; i < jobInformation.treeNetworkids.Count; i++)
        {
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<LumberTree>(jobInformation.treeNetworkids[i], (lumberTree) =>
            {
                if (playerController)
                {
                    MinimapIcon minimapIcon = lumberTree.GetComponent<MinimapIcon>();
                    if (!minimapIcon)
                    {
                        minimapIcon = lumberTree.gameObject.AddComponent<MinimapIcon>();
                        minimapIcon.HideAll();
                        minimapIcon.SetIcon(treeMinimapIcon, MinimapCategory.ActiveJob);
                        minimapIcon.SetClampToMinimap(true);
                    }
                    if (minimapIcon)
                    {
                        minimapIcon.Show(playerController);
                    }
                }
            }));
        }
    }

    private void OnTreeChopped(LumberTree lumberTree, HawkNetworkBehaviour treeBehaviour)
    {
        // Only the server sends the RPC, one to the owner of each player on the job. It carries
        // the player ID, the standing tree ID and the chopped piece ID, in the order
        // ClientOnTreeChopped reads them.
        spawnedDynamicTrees.Add(treeBehaviour);

        if (networkObject != null && networkObject.IsServer())
        {
            List<PlayerController> playerControllers = GetControllersOnJob();
            for (int i = 0; i < playerControllers.Count; i++)
            {
                PlayerController playerController = playerControllers[i];
                if (playerController)
                {
                    networkObject.SendRPC(RPC_CLIENT_ON_TREE_CHOPPED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), lumberTree.networkObject.GetNetworkID(), treeBehaviour.networkObject.GetNetworkID());
                }
            }
        }
    }

    private void OnTreePlaceOnMillSaw(HawkNetworkBehaviour treeBehaviour)
    {
        // Removed so DestroyAllTrees no longer destroys a piece that has reached a saw.
        spawnedDynamicTrees.Remove(treeBehaviour);
    }

    private void DestroySpawnedAxes()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            for (int i = 0; i < spawnedAxes.Count; i++)
            {
                if (spawnedAxes[i])
                {
                    spawnedAxes[i].networkObject.Destroy();
                }
            }

            spawnedAxes.Clear();
        }
    }

    private void DestroyAllTrees()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            // Null checks skip trees that were already destroyed elsewhere before cleanup.
            for (int i = 0; i < spawnedTreeInstances.Count; i++)
            {
                if (spawnedTreeInstances[i])
                {
                    spawnedTreeInstances[i].networkObject.Destroy();
                }
            }
            
            spawnedTreeInstances.Clear();

            for (int i = 0; i < spawnedDynamicTrees.Count; i++)
            {
                if (spawnedDynamicTrees[i])
                {
                    spawnedDynamicTrees[i].networkObject.Destroy();
                }
            }

            spawnedDynamicTrees.Clear();
        }
    }

    private void DestroyAllPlanks()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            for (int i = 0; i < planksSpawned.Count; i++)
            {
                if (planksSpawned[i])
                {
                    planksSpawned[i].networkObject.Destroy();
                }
            }
            
            planksSpawned.Clear();
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        // Nothing is paid when no plank was delivered. For example, 4 planks at the default 5 per
        // plank gives a money bag worth 20.
        if (planksDelivered > 0)
        {
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, planksDelivered * moneyPerPlank);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        for (int i = 0; i < millSaws.Count; i++)
        {
            LumberMillSaw millSaw = millSaws[i];

            if (millSaw)
            {
                MinimapIcon minimapIcon = millSaw.GetComponent<MinimapIcon>();
                if (minimapIcon)
                {
                    minimapIcon.Hide(playerController);

                    if (minimapIcon.GetPlayerVisibility() == PlayerVisibility.None)
                    {
                        Destroy(minimapIcon);
                    }
                }
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);
        UpdateObjective(playerController);
        LumberMillMinimapIconUpdate(playerController);
    }

    protected override void OnServerJobFinished()
    {
        base.OnServerJobFinished();
        Cleanup();
    }

    private void OnPlanksSpawned_Internal(PlayerController playerController, HawkNetworkBehaviour networkBehaviour)
    {
        // Arrows are only handled on peers with a local player on this job. An existing
        // PointingArrow under the plank is reused; otherwise one is attached with
        // AttachCreateInstance, and it is then shown to that one player.
        if (GetLocalControllersOnJob().Count > 0)
        {
            PointingArrow arrow = networkBehaviour.GetComponentInChildren<PointingArrow>();
            if (!arrow)
            {
                arrow = PointingArrow.AttachCreateInstance(networkBehaviour.gameObject.transform, 1.5f, true);
            }
            
            if (arrow)
            {
                arrow.Show(playerController);
            }
        }
    }

    private void OnPlanksSpawned(HawkNetworkBehaviour networkBehaviour)
    {
        // Only the server tracks planks. It adds the plank to planksSpawned and sends its network
        // ID to the owner of each player on the job.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        planksSpawned.Add(networkBehaviour);

        List<PlayerController> playerControllers = GetControllersOnJob();
        for (int i = 0; i < playerControllers.Count; i++)
        {
            if (playerControllers[i])
            {
                networkObject.SendRPC(RPC_CLIENT_ON_PLANKS_SPAWNED, playerControllers[i].networkObject.GetOwner(), playerControllers[i].networkObject.GetNetworkID(), networkBehaviour.networkObject.GetNetworkID());
            }
        }
    }

    private void OnServerPlankDelivered()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Counts first, then updates the display, checks completion and notifies clients, so all
        // of them see the new total.
        planksDelivered++;
        if (planksPlacement)
        {
            planksPlacement.SetVisiblePlanks(planksDelivered);

            // Completes when the count goes past the placement's MaxPlanks or reaches twice
            // maxTrees. With maxTrees 12, the 24th delivery completes the job; if MaxPlanks
            // returned 20, the 21st would. Without a planksPlacement this check is skipped
            // entirely.
            if (planksPlacement.MaxPlanks() < planksDelivered || planksDelivered >= (maxTrees * 2))
            {
                ServerJobCompleted();
            }
        }

        List<PlayerController> playerControllers = GetControllersOnJob();
        for (int i = 0; i < playerControllers.Count; i++)
        {
            PlayerController playerController = playerControllers[i];
            if (playerController)
            {
                // The count is sent as a single byte, which ClientOnPlanksDelivered reads back
                // with ReadByte.
                networkObject.SendRPC(RPC_CLIENT_ON_PLANKS_DELIVERED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), (byte)planksDelivered);
            }
        }
    }

    private void UpdateObjective(PlayerController playerController)
    {
        if (objective)
        {
            // For example, 3 planks at 5 per plank shows "Planks Delivered: 3" and "$15" on two
            // lines.
            objective.SetJobObjective("Planks Delivered: " + planksDelivered + "\n$" + (planksDelivered * moneyPerPlank), playerController, true);
        }
    }

    private void OnPlanksTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Remove returns false for anything that is not a tracked plank, including a plank already
        // counted, so a plank with several colliders in the trigger is delivered once.
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour && planksSpawned.Remove(networkBehaviour))
        {
            networkBehaviour.networkObject.Destroy();
            OnServerPlankDelivered();
        }
    }

    private void OnPlankPlacementAssigned(GUIDComponent component)
    {
        planksPlacement = component.GetComponent<LumberPlanksPlacement>();

        if (planksPlacement)
        {
            // Syncs the display with any deliveries made before the placement was assigned.
            planksPlacement.SetVisiblePlanks(planksDelivered);
        }
    }

    private void OnLumberMillAssigned(GUIDComponent component)
    {
        LumberMillSaw lumberMillSaw = component.GetComponent<LumberMillSaw>();
        if (lumberMillSaw)
        {
            // Switches the saw on and listens for planks and placed trees until the saw is
            // unassigned or this mission is destroyed.
            lumberMillSaw.SetOn(true);
            lumberMillSaw.onPlankSpawned += OnPlanksSpawned;
            lumberMillSaw.onTreePlaced += OnTreePlaceOnMillSaw;
            LumberMillMinimapIconUpdate();
            millSaws.Add(lumberMillSaw);
        }
    }

    private void OnLumberMillUnassigned(GUIDComponent component)
    {
        LumberMillSaw lumberMillSaw = component.GetComponent<LumberMillSaw>();
        if (lumberMillSaw)
        {
            lumberMillSaw.SetOn(false);
            lumberMillSaw.onPlankSpawned -= OnPlanksSpawned;
            lumberMillSaw.onTreePlaced -= OnTreePlaceOnMillSaw;
            millSaws.Remove(lumberMillSaw);
        }
    }

    private void LumberMillMinimapIconUpdate()
    {
        // Updates the saw icons for each local player currently on the job.
        List<PlayerController> playerControllers = GetLocalControllersOnJob();
        for (int i = 0; i < playerControllers.Count; i++)
        {
            if (playerControllers[i])
            {
                LumberMillMinimapIconUpdate(playerControllers[i]);
            }
        }
    }

    private void LumberMillMinimapIconUpdate(PlayerController playerController)
    {
        for (int i = 0; i < millSaws.Count; i++)
        {
            LumberMillSaw millSaw = millSaws[i];

            if (millSaw && playerController)
            {
                MinimapIcon minimapIcon = millSaw.GetComponent<MinimapIcon>();
                // Each saw gets one icon, created hidden from everyone and then shown per player.
                // OnClientJobFinished hides it per player and destroys it once no player can see
                // it.
                if (!minimapIcon)
                {
                    minimapIcon = millSaw.gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.HideAll();
                    minimapIcon.SetIcon(millSawMinimapIcon, MinimapCategory.ActiveJob);
                    minimapIcon.SetClampToMinimap(true);
                }
                if (minimapIcon)
                {
                    minimapIcon.Show(playerController);
                }
            }
        }
    }

    private void ClientOnTreeChopped(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the player ID, then the tree ID, then the chopped piece ID; this order must match
        // the SendRPC in OnTreeChopped.
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        LumberTree lumberTree = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32()) as LumberTree;
        if (lumberTree)
        {
            MinimapIcon minimapIcon = lumberTree.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                // The standing tree's icon is removed for every player once it is chopped.
                Destroy(minimapIcon);
            }
        }

        // Unity cannot start a coroutine on an inactive GameObject, so the arrow step is skipped
        // while this object is inactive.
        if (playerController && gameObject.activeInHierarchy)
        {
            // Waits for the chopped piece to exist locally, then reuses or attaches a
            // PointingArrow on it and shows it to that player.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), (treeBehaviour) => 
            {
                if (treeBehaviour)
                {
                    PointingArrow arrow = treeBehaviour.GetComponentInChildren<PointingArrow>();
                    if (!arrow)
                    {
                        arrow = PointingArrow.AttachCreateInstance(treeBehaviour.transform, 1f, true);
                    }
                    if (arrow)
                    {
                        arrow.Show(playerController);
                    }
                }
            }));
        }
    }

    private void ClientOnPlanksDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // The server already holds the count, so only other peers take the sent value; the player
        // ID is read first on every peer so that the read order stays intact.
        if (!networkObject.IsServer())
        {
            planksDelivered = reader.ReadByte();
        }

        if (playerController)
        {
            UpdateObjective(playerController);
        }
    }

    private void ClientOnPlanksSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if (playerController)
        {
            uint lumberPlanksNetworkId = reader.ReadUInt32();
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(lumberPlanksNetworkId, (planks) => 
            {
                // Checks the player again because it may have left while the plank was still
                // unavailable.
                if (playerController)
                {
                    OnPlanksSpawned_Internal(playerController, planks);
                }
            }));
        }
    }

    private bool ShouldJobCompleteWhenTimerRunsOut(PlayerController playerController)
    {
        //If we have delivered at least 1 plank ... we can have the job successfull
        return planksDelivered > 0;
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // Returns the live object, so tree IDs added after earlier calls are included in later
        // ones.
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (treeSpawnPointsParent != null)
        {
            Gizmos.color = Color.magenta;
            foreach (Transform treeSpawnPoint in treeSpawnPointsParent)
            {
                // Draws a unit cube at each spawn point, raised half a unit so the cube rests on
                // the point instead of being centred on it.
                Gizmos.DrawCube(treeSpawnPoint.position + (Vector3.up * 0.5f), Vector3.one);
            }
        }
    }
}
