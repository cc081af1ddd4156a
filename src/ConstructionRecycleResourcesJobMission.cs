/*
 * Runs a networked recycling job. The server spawns raw resource prefabs one at a time. Players
 * deposit each raw piece into a recycle machine, which turns it into resource objects. Those
 * objects must be carried into the resource trigger until the required count is reached.
 * jobInformation keeps the raw and produced object lists that are sent to clients, where each
 * player on the job gets pointing arrows and minimap icons for them. Destroying a tracked raw
 * piece or produced resource, or a machine that is recycling, fails the job, and reaching the
 * count completes it. Machine seat arrows are switched by a server-to-client RPC.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ConstructionRecycleResourcesJobMission : ConstructionBaseJobMission
{
    /// <summary>
    /// Multiplied by the number of players on the job and then halved into a spawn count, so the
    /// required total is rounded down to an even number: 4 per player with 3 players gives 6 spawns
    /// and 12 required, and 5 per player with 1 player gives 2 spawns and 4 required.
    /// </summary>
    [SerializeField]
    private int resourcesRequiredPerPlayer = 4;

    /// <summary>
    /// Cycled by spawn index modulo length, so with 2 prefabs and 5 spawns the order is 0,1,0,1,0.
    /// </summary>
    [SerializeField]
    private AssetReference[] resourcePrefabs;

    /// <summary>
    /// Also cycled by spawn index, so when spawns outnumber points, positions are reused.
    /// </summary>
    [SerializeField]
    private Transform[] resourceSpawns;

    /// <summary>
    /// Produced resources entering this collider are consumed and counted; only objects listed in
    /// jobInformation.resources count.
    /// </summary>
    [SerializeField]
    private ColliderTriggerEvent resourceTrigger;

    /// <summary>
    /// Parsed in NetworkStart; if parsing fails, no placement is ever looked up and no bags are
    /// shown.
    /// </summary>
    [SerializeField]
    private string resourceBagPlacementGuidStr;

    [SerializeField]
    private Sprite resourceBagMinimapSprite;

    [SerializeField]
    private Sprite rubbleMinimapSprite;

    /// <summary>
    /// Reward per placed bag, indexed by player count minus one and clamped to the last entry.
    /// </summary>
    [SerializeField]
    private float[] moneyPerRecycleBagPlayers;

    /// <summary>
    /// Assigned in RegisterRPCs; the server sends with this ID and clients handle it in
    /// ClientSetRecycleMachineSeatArrowVisible.
    /// </summary>
    private byte RPC_CLIENT_SET_RECYCLEMACHINE_SEAT_ARROW_VISIBLE;

    /// <summary>
    /// Server-side machines currently holding a deposited raw piece; created on the first deposit,
    /// so it stays null until then.
    /// </summary>
    private List<ConstructionRecycleMachine> activeMachines;
    /// <summary>
    /// Client-side record of machines whose seat arrow is shown, so OnClientJobFinished can hide
    /// them again.
    /// </summary>
    private List<ConstructionRecycleMachine> showingArrowMachines = new List<ConstructionRecycleMachine>();

    private ConstructionRecycleResourcesJobInformation jobInformation = new ConstructionRecycleResourcesJobInformation();

    private Guid resourceBagPlacementGuid;
    private ConstructionResourceBagPlacement resourceBagPlacement;

    /// <summary>
    /// Bags placed so far; it drives both the visible bag count and the money reward.
    /// </summary>
    private ushort serverResourcePlaced;
    /// <summary>
    /// Set in ServerSpawnResources to twice the spawn count.
    /// </summary>
    private ushort serverRequiredResources;

    /// <summary>
    /// Set in StartJob and used only for the reward lookup; the spawn coroutine reads
    /// controllersOnJob instead.
    /// </summary>
    private int amountOfPlayers;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_RECYCLEMACHINE_SEAT_ARROW_VISIBLE = networkObject.RegisterRPC(ClientSetRecycleMachineSeatArrowVisible);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Handles a placement that is already registered as well as one assigned later through the
        // callback.
        if (Guid.TryParse(resourceBagPlacementGuidStr, out resourceBagPlacementGuid))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(resourceBagPlacementGuid);

            if (guidComponent)
            {
                OnResourceBagPlacementAssigned(guidComponent);
            }

            // Removed again in OnDestroy using the same parsed Guid.
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(resourceBagPlacementGuid, OnResourceBagPlacementAssigned);
        }

        if (resourceTrigger)
        {
            resourceTrigger.onTriggerEnter.AddListener(OnResourceTriggerEnter);
        }
    }

    protected override void OnHouseAssigned(ConstructionHouse house)
    {
        base.OnHouseAssigned(house);

        // Only the server changes the house mode; clients leave it as it is.
        if (networkObject.IsServer())
        {
            house.ServerSetCurrentMode(ConstructionHouseMode.None);
        }
    }

    private void OnResourceTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour comp = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        // Remove succeeds only for a tracked produced resource, so raw pieces, other objects and
        // an object that already counted once are ignored.
        if (comp && jobInformation.resources.Remove(comp))
        {
            // The destroy callback is detached before vanishing, so consuming the bag does not
            // trigger OnServerResourceDestroyed and fail the job.
            comp.onDestroy.RemoveCallback(OnServerResourceDestroyed);
            VanishComponent.VanishAndDestroy(comp.gameObject);

            serverResourcePlaced++;

            if (resourceBagPlacement)
            {
                resourceBagPlacement.ServerSetBagsVisible(serverResourcePlaced);
            }

            // Uses >= so the job still completes if the count is passed, for example when the
            // required count is 0 because no resources were spawned.
            if (serverResourcePlaced >= serverRequiredResources)
            {
                ServerJobCompleted();
            }
        }
    }

    private void OnResourceBagPlacementAssigned(GUIDComponent component)
    {
        // If the tagged object has no placement component, this stays null and bag counts are not
        // displayed.
        resourceBagPlacement = component.GetComponent<ConstructionResourceBagPlacement>();
        if (resourceBagPlacement)
        {
            resourceBagPlacement.ServerSetBagsVisible(serverResourcePlaced);
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // The coroutine runs before amountOfPlayers is set; it relies on controllersOnJob, which
        // the base StartJob call fills.
        StartCoroutine(ServerSpawnResources());

        amountOfPlayers = controllers.Count;
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);

        if(moneyPerRecycleBagPlayers.Length > 0)
        {
            // With 3 reward entries, 5 players gives index min(2,4)=2, the last entry, and 1
            // player gives index 0.
            int playerAmount = Mathf.Min(moneyPerRecycleBagPlayers.Length - 1, amountOfPlayers - 1);
            // Fractional rewards are truncated: 12 bags at 2.5 each gives 30, and 3 bags at 1.9
            // each gives 5.
            int moneyReward = (int)(serverResourcePlaced * moneyPerRecycleBagPlayers[playerAmount]);

            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyReward);
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);
        // Raw pieces get the rubble minimap sprite, and produced resources below get the bag
        // sprite.
        foreach (HawkNetworkBehaviour resourceBehaviour in jobInformation.rawResources)
        {
            PointingArrow pointingArrow = resourceBehaviour.GetComponentInChildren<PointingArrow>();
            if (!pointingArrow)
            {
                // The arrow is created hidden for everyone and then shown per player, so only
                // players on the job see it; later players reuse the existing arrow.
                pointingArrow = PointingArrow.AttachCreateInstance(resourceBehaviour.transform, 1f, true);
                pointingArrow.HideAll();
            }
            pointingArrow.Show(playerController);

            MinimapIcon minimapIcon = resourceBehaviour.GetComponent<MinimapIcon>();
            if (!minimapIcon)
            {
                minimapIcon = resourceBehaviour.gameObject.AddComponent<MinimapIcon>();
                minimapIcon.SetIcon(rubbleMinimapSprite, MinimapCategory.ActiveJob);
                minimapIcon.HideAll();
            }
            if (minimapIcon)
            {
                minimapIcon.Show(playerController);
            }
        }

        foreach (HawkNetworkBehaviour resourceBehaviour in jobInformation.resources)
        {
            // Produced resources can be destroyed while still in the list, so null entries are
            // skipped.
            if (!resourceBehaviour)
            {
                continue;
            }

            PointingArrow pointingArrow = resourceBehaviour.GetComponentInChildren<PointingArrow>();
            if (!pointingArrow)
            {
                pointingArrow = PointingArrow.AttachCreateInstance(resourceBehaviour.transform, 1, true);
                pointingArrow.HideAll();
            }
            pointingArrow.Show(playerController);

            MinimapIcon minimapIcon = resourceBehaviour.GetComponent<MinimapIcon>();
            if (!minimapIcon)
            {
                minimapIcon = resourceBehaviour.gameObject.AddComponent<MinimapIcon>();
                minimapIcon.SetIcon(resourceBagMinimapSprite, MinimapCategory.ActiveJob);
                minimapIcon.HideAll();
            }
            if (minimapIcon)
            {
                minimapIcon.Show(playerController);
            }
        }        
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        // Hides the markers only for this player; other players on the job keep theirs.
        foreach (HawkNetworkBehaviour resourceBehaviour in jobInformation.rawResources)
        {
            if (resourceBehaviour)
            {
                PointingArrow pointingArrow = resourceBehaviour.GetComponentInChildren<PointingArrow>();
                if (pointingArrow)
                {
                    pointingArrow.Hide(playerController);
                }

                MinimapIcon minimapIcon = resourceBehaviour.GetComponent<MinimapIcon>();
                if (minimapIcon)
                {
                    minimapIcon.Hide(playerController);
                }
            }
        }

        foreach (HawkNetworkBehaviour resourceBehaviour in jobInformation.resources)
        {
            if (resourceBehaviour)
            {
                PointingArrow pointingArrow = resourceBehaviour.GetComponentInChildren<PointingArrow>();
                if (pointingArrow)
                {
                    pointingArrow.Hide(playerController);
                }

                MinimapIcon minimapIcon = resourceBehaviour.GetComponent<MinimapIcon>();
                if (minimapIcon)
                {
                    minimapIcon.Hide(playerController);
                }
            }
        }

        // Filled on clients by the RPC handler, so a finishing player loses any seat arrows still
        // shown.
        foreach (ConstructionRecycleMachine machine in showingArrowMachines)
        {
            if (machine)
            {
                SetMachineSeatArrowVisible_Internal(playerController, machine, false);
            }
        }
    }

    private IEnumerator ServerSpawnResources()
    {
        // Integer division halves the total before it is doubled again, for example (5*1)/2=2
        // spawns and 4 required.
        int spawnCount = (resourcesRequiredPerPlayer * controllersOnJob.Count) / 2;
        serverRequiredResources = (ushort)(spawnCount * 2);

        // With no prefabs or spawn points, nothing spawns, but the required count is still set and
        // job information is still sent.
        if (resourcePrefabs.Length > 0 && resourceSpawns.Length > 0)
        {
            for (int i = 0; i < spawnCount; i++)
            {
                Transform spawn = resourceSpawns[i % resourceSpawns.Length];
                AssetReference prefab = resourcePrefabs[i % resourcePrefabs.Length];

                bool bSpawned = false;
                NetworkPrefab.SpawnNetworkPrefab(prefab, (networkBehaviour) =>
                {
                    // If the mission was destroyed before the spawn callback ran, the new object
                    // is destroyed instead of being tracked.
                    if (!this || !gameObject)
                    {
                        networkBehaviour.networkObject.Destroy();
                    }
                    else
                    {
                        OnServerRawResourceSpawned(networkBehaviour);
                        jobInformation.rawResources.Add(networkBehaviour);
                    }

                    // Set in both branches so the WaitUntil below always ends, whether the object
                    // was kept or destroyed.
                    bSpawned = true;
                }, spawn.position, spawn.rotation);

                // Spawn them one at a time
                yield return new WaitUntil(() => { return bSpawned; });
            }
        }

        // Gives the last spawned objects time to exist on clients before their IDs are sent.
        yield return new WaitForSeconds(0.2f);

        ServerSendJobInformation();
    }

    private void OnServerRawResourceSpawned(HawkNetworkBehaviour networkBehaviour)
    {
        // Adds the recycle component if the prefab lacks it, so every raw piece can be deposited
        // into a machine.
        ConstructionRecycleDynamicObject recycleDynamicObject = networkBehaviour.gameObject.GetOrAddComponent<ConstructionRecycleDynamicObject>();
        if (recycleDynamicObject)
        {
            // Destroying a tracked raw piece fails the job until it is deposited or cleaned up.
            networkBehaviour.onDestroy.AddCallback(OnServerRawResourceDestroyed);
            recycleDynamicObject.onDeposited += OnServerRawResourceDeposited;
        }
    }

    private void OnServerResourceDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        ServerJobFailed("Resource was destoryed");
    }

    private void OnServerRawResourceDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        ServerJobFailed("Raw Resource was destoryed");
    }

    private void OnServerRecycleMachineDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        ServerJobFailed("Recycle machine was unloaded while it was recycling resources");
    }

    private void OnServerRawResourceDeposited(ConstructionRecycleDynamicObject recycleDynamicObject, ConstructionRecycleMachine machine)
    {
        if (activeMachines == null)
        {
            activeMachines = new List<ConstructionRecycleMachine>();
        }
        // Tracked so that OnDestroy can reset machines that are still recycling when the mission
        // ends.
        activeMachines.Add(machine);

        // Both subscriptions are removed once the machine spawns its output, or in OnDestroy.
        machine.onResourceSpawned += OnServerRecycleMachineResourcesSpawned;
        machine.onDestroy.AddCallback(OnServerRecycleMachineDestroyed);

        HawkNetworkBehaviour comp = recycleDynamicObject.GetComponent<HawkNetworkBehaviour>();
        if (comp)
        {
            // The machine has consumed the raw piece, so its later destruction must no longer fail
            // the job.
            jobInformation.rawResources.Remove(comp);
            comp.onDestroy.RemoveCallback(OnServerRawResourceDestroyed);
        }

        // Points players to the machine seat while it is recycling; the arrow is hidden again when
        // the output spawns.
        ServerSetRecycleMachineSeatArrowVisible(machine, true);
    }

    private void OnServerRecycleMachineResourcesSpawned(ConstructionRecycleMachine machine, DynamicObject[] dynamicObjects)
    {
        ServerSetRecycleMachineSeatArrowVisible(machine, false);

        activeMachines.Remove(machine);

        machine.onResourceSpawned -= OnServerRecycleMachineResourcesSpawned;
        machine.onDestroy.RemoveCallback(OnServerRecycleMachineDestroyed);

        if (dynamicObjects != null)
        {
            // Produced objects become tracked resources: destroying one fails the job, and
            // dropping one in the trigger counts it.
            jobInformation.resources.AddRange(dynamicObjects);
            for (int i = 0; i < dynamicObjects.Length; i++)
            {
                dynamicObjects[i].onDestroy.AddCallback(OnServerResourceDestroyed);
            }

            // Resent after a delay so clients receive the new resource list once the objects exist
            // there.
            StartCoroutine(ServerSendJobInformationDelayed());
        }
    }

    private IEnumerator ServerSendJobInformationDelayed()
    {
        // Gives the spawned bags time to exist on clients, so their IDs can resolve.
        yield return new WaitForSeconds(0.2f);

        ServerSendJobInformation();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Server-only cleanup of spawned objects and of the machines this mission subscribed to.
        if (networkObject != null && networkObject.IsServer())
        {
            // Remove any leftover raw resources/resources
            for (int i = 0; i < jobInformation.rawResources.Count; i++)
            {
                HawkNetworkBehaviour networkBehaviour = jobInformation.rawResources[i];
                if (networkBehaviour)
                {
                    // Callbacks are detached first so that cleanup destruction does not call
                    // ServerJobFailed.
                    networkBehaviour.onDestroy.RemoveCallback(OnServerRawResourceDestroyed);
                    VanishComponent.VanishAndDestroy(networkBehaviour.gameObject);
                }
            }

            for (int i = 0; i < jobInformation.resources.Count; i++)
            {
                HawkNetworkBehaviour networkBehaviour = jobInformation.resources[i];
                if (networkBehaviour)
                {
                    networkBehaviour.onDestroy.RemoveCallback(OnServerResourceDestroyed);
                    VanishComponent.VanishAndDestroy(networkBehaviour.gameObject);
                }
            }

            if (activeMachines != null)
            {
                for (int i = 0; i < activeMachines.Count; i++)
                {
                    if (activeMachines[i])
                    {
                        // Machines still holding a deposited piece are reset before their
                        // callbacks are detached.
                        activeMachines[i].ResetMachine();

                        activeMachines[i].onResourceSpawned -= OnServerRecycleMachineResourcesSpawned;
                        activeMachines[i].onDestroy.RemoveCallback(OnServerRecycleMachineDestroyed);
                    }
                }
            }
        }

        // The manager is touched only if it still exists during teardown.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(resourceBagPlacementGuid, OnResourceBagPlacementAssigned);
        }
    }

    private void ServerSetRecycleMachineSeatArrowVisible(ConstructionRecycleMachine recycleMachine, bool bVisible)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (!recycleMachine)
        {
            return;
        }

        // Sends to the owner of each player controller on the job: the visibility flag first, then
        // the machine network ID, matching the read order in the handler.
        IterateControllersOnJob((playerController) =>
        {
            networkObject.SendRPC(RPC_CLIENT_SET_RECYCLEMACHINE_SEAT_ARROW_VISIBLE, playerController.networkObject.GetOwner(),
                bVisible, recycleMachine.networkObject.GetNetworkID());
        });
    }

    private void ClientSetRecycleMachineSeatArrowVisible(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only messages sent by the host are applied.
        if (!info.sender.IsHost)
        {
            return;
        }

        bool bVisible = reader.ReadBoolean();

        // The ID is read after the boolean; if it does not resolve to a recycle machine, the
        // message is ignored.
        ConstructionRecycleMachine recycleMachine = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32()) as ConstructionRecycleMachine;
        if (!recycleMachine)
        {
            return;
        }

        if (bVisible)
        {
            // The Contains check keeps each machine in the list at most once.
            if (!showingArrowMachines.Contains(recycleMachine))
            {
                showingArrowMachines.Add(recycleMachine);
            }
        }
        else
        {
            showingArrowMachines.Remove(recycleMachine);
        }

        // Applies the arrow to every local player on the job, which covers several local players
        // on one client.
        IEnumerable<PlayerController> localControllersOnJob = GetLocalControllersOnJob();
        foreach (PlayerController localController in localControllersOnJob)
        {
            if (localController)
            {
                SetMachineSeatArrowVisible_Internal(localController, recycleMachine, bVisible);
            }
        }
    }

    private void SetMachineSeatArrowVisible_Internal(PlayerController playerController, ConstructionRecycleMachine recycleMachine, bool bVisible)
    {
        // Pointing arrow visuals
        ActionEnterExitInteract seat = recycleMachine.GetSeat();
        if (seat)
        {
            PointingArrow pointingArrow = seat.GetComponentInChildren<PointingArrow>();
            // Showing creates the arrow on demand; hiding never creates one.
            if(bVisible)
            {
                if(!pointingArrow)
                {
                    pointingArrow = PointingArrow.AttachCreateInstance(seat.transform, 3, true);
                    // Created hidden for all players so the per-player Show below decides who sees
                    // it.
                    pointingArrow.HideAll();
                }

                if(pointingArrow)
                {
                    pointingArrow.Show(playerController);
                }
            }
            else if(pointingArrow)
            {
                pointingArrow.Hide(playerController);
            }
        }
    }

    /// <summary>
    /// The same jobInformation instance is returned on each call, so it reflects the current raw
    /// and produced resource lists when it is serialized.
    /// </summary>
    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
