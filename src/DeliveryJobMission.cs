/*
 * Runs a networked delivery job. On the server, StartJob handles vehicles at each vehicle spawn
 * point, spawns one item per item-data entry with spawn points reused in a cycle, and hands this
 * mission to the endpoint trigger. OnItemDelivered removes an arriving item from the shared
 * jobInformation.deliveryItems list, sends each job player a sound RPC, destroys the item and
 * completes the job once the list is empty. ServerUpdate fails the job if a tracked item is
 * destroyed elsewhere, and DestoryJob destroys items still left. OnClientJobInformation and
 * OnClientJobFinished use the same list to show or hide endpoint and item icons for one player.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class DeliveryJobMission : JobMission
{
    /// <summary>
    /// Number of money bags granted through the RewardManager to the player passed to
    /// ServerJobCompleted.
    /// </summary>
    [SerializeField] private int moneyBagReward = 40;

    //Audio
    private const float ItemDeliveredSoundInterval = 0.2f;
    [SerializeField, EventRef] private string itemDeliveredSound = "event:/UI/UI_DeliverItem";

    //RPCs
    //  Client
    private byte RPC_CLIENT_ON_ITEM_DELIVERED;

    //Delivery Properties
    [Header("Delivery Item")]
    [SerializeField] private JobDeliveryItemData[] deliveryItemsData;
    /// <summary>
    /// Item spawn points. Entry x of deliveryItemsData uses point x modulo the point count, and
    /// nothing spawns if this is null or empty.
    /// </summary>
    [SerializeField] private Transform[] deliveryItemSpawnPoints;
    /// <summary>
    /// When true, a delivery counts only while the item's GrabStat reports a player grabbing it.
    /// When false, any arrival counts.
    /// </summary>
    [SerializeField] private bool bRequirePlayerGrabbing = true;

    //Vehicle Properties
    [Header("Vehicle")]
    [SerializeField] private Transform[] vehicleSpawnPoints;
    /// <summary>
    /// One of these is picked at random for every vehicle spawn point.
    /// </summary>
    [SerializeField] private PlayerVehicle[] vehiclePrefabs;
    /// <summary>
    /// Passed to the PlayerVehicleLimitSpawner through SetLimit before any vehicle is spawned.
    /// </summary>
    [SerializeField] private int vehicleLimit = 2;

    //Endpoint Properties
    [Header("End Point")]
    [SerializeField] private DeliveryEndpointTrigger deliveryEndpointTrigger;
    /// <summary>
    /// Sprite used for the endpoint's minimap and world icons in OnClientJobInformation.
    /// </summary>
    [SerializeField] private Sprite deliveryEndpointIconSprite;

    /// <summary>
    /// Shared job state. Its deliveryItems list grows as item spawns finish, shrinks on delivery,
    /// and this object is what GetJobInformationMessage returns.
    /// </summary>
    private DeliveryJobInformation jobInformation = new DeliveryJobInformation();

    //Delivery Sounds
    private float itemDeliveredSoundTime;

    //Characters
    private CharacterCustomize[] allCharacters;

    /// <summary>
    /// Characters under this object are found once here and hidden locally, so they stay unseen
    /// until StartJob makes them reappear on the server.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        //Disable all characters on awake
        allCharacters = GetComponentsInChildren<CharacterCustomize>();
        for (int x = 0; x < allCharacters.Length; x++)
        {
            VanishComponent.SetVisibleLocal(allCharacters[x].gameObject, false);
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    /// <summary>
    /// The returned id is stored so OnItemDelivered can reach ClientOnItemDelivered on each player.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        //Register our RPCs
        RPC_CLIENT_ON_ITEM_DELIVERED = networkObject.RegisterRPC(ClientOnItemDelivered);
    }

    /// <summary>
    /// When this network object is destroyed, OnNetworkDestroy vanishes the characters gathered in
    /// Awake.
    /// </summary>
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //Attach destroy callback
        networkObject.onDestroy.AddCallback(OnNetworkDestroy);
    }

    private void OnNetworkDestroy(HawkNetworkObject networkObject)
    {
        for (int x = 0; x < allCharacters.Length; x++)
        {
            // Unity's bool test skips characters that have already been destroyed.
            if (allCharacters[x])
            {
                VanishComponent.VanishLocal(allCharacters[x].gameObject);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    //  Server
    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        // Everything below spawns or changes network objects, so clients return at once.
        if (!networkObject.IsServer())
        {
            return;
        }

        //Delivery Vehicles
        VehicleSpawning(jobDispensor);

        //Make characters visible
        for (int x = 0; x < allCharacters.Length; x++)
        {
            if (allCharacters[x])
            {
                VanishComponent.Reappear(allCharacters[x].gameObject);
            }
        }

        //Delivery items
        if (deliveryItemSpawnPoints != null &&
            deliveryItemSpawnPoints.Length > 0 &&
            deliveryItemsData != null)
        {
            // Entries with missing or invalid data, or with a missing spawn point, spawn nothing,
            // so the tracked list can end up shorter than this array.
            for (int x = 0; x < deliveryItemsData.Length; x++)
            {
                JobDeliveryItemData jobDeliveryItemData = deliveryItemsData[x];
                // The modulo reuses spawn points. With 5 entries and 2 points, entries 0, 2 and 4
                // share point 0, and entries 1 and 3 share point 1.
                Transform deliveryTransform = deliveryItemSpawnPoints[x % deliveryItemSpawnPoints.Length];

                if (jobDeliveryItemData && jobDeliveryItemData.IsValid() && deliveryTransform)
                {
                    // Items join jobInformation.deliveryItems only when this callback runs, not
                    // during the loop, so the list can still be filling after StartJob returns.
                    NetworkPrefab.SpawnNetworkPrefab(jobDeliveryItemData.GetDeliveryItemPrefab(), (deliveryItem) =>
                    {
                        // The GrabStat added below is what OnItemDelivered reads. An item without
                        // one is never counted as delivered.
                        if (deliveryItem != null)
                        {
                            //Rigidbody component
                            Rigidbody rigidbody = deliveryItem.GetComponent<Rigidbody>();
                            if (rigidbody)
                            {
                                // Continuous collision detection lowers the chance of a
                                // fast-moving item passing through thin colliders.
                                rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
                            }

                            //Add grab stat
                            deliveryItem.gameObject.AddComponent<GrabStat>();

                            //Add to delivery items list
                            jobInformation.deliveryItems.Add(deliveryItem);
                        }
                    }, deliveryTransform.position, deliveryTransform.rotation,
                    null, false, true, false, true);
                }
            }
        }

        // Only an empty data array fails the job here. Entries that spawned nothing are not
        // counted, and the remaining setup still runs.
        if (deliveryItemsData.Length == 0)
        {
            ServerJobFailed("Error - No items to deliver");
        }

        //End point geo
        if (deliveryEndpointTrigger)
        {
            deliveryEndpointTrigger.SetDeliveryMission(this);
        }

        //Main handleing
        base.StartJob(jobDispensor, controllers);
    }

    /// <summary>
    /// For each spawn point this picks a random prefab, then checks vehicles within 2 units. The
    /// first vehicle with the same asset id is kept and blocks a new spawn, and every other vehicle
    /// there is destroyed. Example: a point holding one matching and one different vehicle keeps
    /// the match, destroys the other and spawns nothing.
    /// </summary>
    private void VehicleSpawning(JobDispensorBehaviour jobDispensor)
    {
        if (vehicleSpawnPoints == null || vehiclePrefabs == null)
        {
            return;
        }
        if (vehicleSpawnPoints.Length == 0 || vehiclePrefabs.Length == 0)
        {
            return;
        }

        LayerMask vehicleLayer = LayerMask.GetMask("Vehicle");

        // The spawner is created on first use and reused on later starts. It takes the dispenser's
        // GUID and vehicleLimit before any spawn.
        PlayerVehicleLimitSpawner playerVehicleLimitSpawner = gameObject.GetOrAddComponent<PlayerVehicleLimitSpawner>();
        if (playerVehicleLimitSpawner)
        {
            //Guid
            GUIDComponent guidComponent = playerVehicleLimitSpawner.GetComponent<GUIDComponent>();
            if (guidComponent)
            {
                guidComponent.SetGUID(jobDispensor.GetGUID());
            }

            playerVehicleLimitSpawner.SetLimit(vehicleLimit);

            for (int x = 0; x < vehicleSpawnPoints.Length; x++)
            {
                Transform spawnPoint = vehicleSpawnPoints[x];

                if (spawnPoint)
                {
                    int randomVehicleIndex = Random.Range(0, vehiclePrefabs.Length);
                    PlayerVehicle playerVehiclePrefab = vehiclePrefabs[randomVehicleIndex];

                    if (playerVehiclePrefab)
                    {
                        //Find existing vehicles
                        Collider[] vehicleColliders = Physics.OverlapSphere(spawnPoint.position, 2f, vehicleLayer, QueryTriggerInteraction.Ignore);

                        List<PlayerVehicle> vehiclesToDestroy = new List<PlayerVehicle>();
                        for (int y = 0; y < vehicleColliders.Length; y++)
                        {
                            // Several colliders can belong to one vehicle, so duplicates are
                            // dropped here and no vehicle is checked or destroyed twice.
                            PlayerVehicle playerVehicle = vehicleColliders[y].gameObject.GetComponentElseParent<PlayerVehicle>();

                            if (playerVehicle && !vehiclesToDestroy.Contains(playerVehicle))
                            {
                                vehiclesToDestroy.Add(playerVehicle);
                            }
                        }

                        //Vehicle checks
                        System.Guid vehicleAssetID = playerVehiclePrefab.GetAssetId();
                        bool bCanSpawnVehicle = true;
                        for (int y = 0; y < vehiclesToDestroy.Count; y++)
                        {
                            PlayerVehicle playerVehicle = vehiclesToDestroy[y];

                            // bCanSpawnVehicle turns false at the first match, so any later
                            // same-asset vehicle falls to the else branch and is destroyed. At
                            // most one matching vehicle survives.
                            if (bCanSpawnVehicle && playerVehicle.GetAssetId() == vehicleAssetID)
                            {
                                bCanSpawnVehicle = false;
                            }
                            else
                            {
                                playerVehicle.DestroyGameObject();
                            }
                        }

                        //Spawn vehicle
                        if (bCanSpawnVehicle)
                        {
                            // Spawning goes through the limit spawner that was given vehicleLimit
                            // above.
                            playerVehicleLimitSpawner.ServerSpawn(playerVehiclePrefab.gameObject, null, spawnPoint.position, spawnPoint.rotation, null, true, false, false, true);
                        }
                    }
                }
            }
        }
    }

    /////////////////DELIVERY BEHAVIOUR//////////////////
    public void OnItemDelivered(HawkNetworkBehaviour networkBehaviour)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        //Check if networkBehaviour is being carried
        GrabStat grabStat = networkBehaviour.GetComponent<GrabStat>();
        // Only objects that carry a GrabStat, as StartJob's items do, are considered.
        if (grabStat)
        {
            // RemoveAll also guards against repeats. A second report for the same item removes 0
            // entries and does nothing.
            if (grabStat.IsPlayersGrabbing() || !bRequirePlayerGrabbing)
            {
                //This stops other conditions from running multiple times
                int removedItemCount = jobInformation.deliveryItems.RemoveAll((x) =>
                {
                    return x == networkBehaviour;
                });

                //This is basically the main condition
                if (removedItemCount > 0 && networkBehaviour.networkObject != null)
                {
                    //Send RPC
                    List<PlayerController> playersOnJob = GetControllersOnJob();
                    // The RPC is sent to each job player's owner one at a time, not broadcast to
                    // everyone.
                    for (int x = 0; x < playersOnJob.Count; x++)
                    {
                        PlayerController playerController = playersOnJob[x];

                        if (playerController)
                        {
                            networkObject.SendRPC(RPC_CLIENT_ON_ITEM_DELIVERED, playerController.networkObject.GetOwner());
                        }
                    }
                    // The item is removed from the list before it is destroyed, so ServerUpdate
                    // never sees it as a lost item.
                    networkBehaviour.networkObject.Destroy();

                    //Job check completion
                    if (jobInformation.deliveryItems.Count == 0)
                    {
                        // Example: with three spawned items, the third delivery empties the list
                        // and completes the job.
                        ServerJobCompleted();
                    }
                }
            }
        }
    }

    //  Client
    private void OnItemDelivered_Internal()
    {
        //Play sound
        if (Time.time - itemDeliveredSoundTime >= ItemDeliveredSoundInterval)
        {
            // The timestamp moves only when a sound plays. RPCs arriving at t, t+0.15, t+0.3 and
            // t+0.45 play sounds at t and t+0.3.
            itemDeliveredSoundTime = Time.time;
            RuntimeManager.PlayOneShot(itemDeliveredSound);
        }
    }

    /// <summary>
    /// On every server update, any tracked item that is destroyed while still listed fails the job.
    /// Equals(null) relies on Unity's check for destroyed objects, not a plain reference test.
    /// </summary>
    protected override void ServerUpdate()
    {
        base.ServerUpdate();

        if (jobInformation.deliveryItems != null)
        {
            for (int x = 0; x < jobInformation.deliveryItems.Count; x++)
            {
                HawkNetworkBehaviour networkBehaviour = jobInformation.deliveryItems[x];
                if (networkBehaviour.Equals(null))
                {
                    ServerJobFailed("Items were destroyed");
                }
            }
        }
    }

    /// <summary>
    /// Runs base completion first, then grants moneyBagReward money bags to that player.
    /// </summary>
    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);

        //Loot reward
        UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyBagReward);
    }

    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();
    }

    protected override void ClientUpdate()
    {
        base.ClientUpdate();
    }

    /// <summary>
    /// On the server, destroys the items still tracked, such as undelivered ones when the job
    /// fails, before the base teardown runs. Clients skip all of it.
    /// </summary>
    protected override void DestoryJob()
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        //Destroy delivery items
        for (int x = 0; x < jobInformation.deliveryItems.Count; x++)
        {
            HawkNetworkBehaviour networkBehaviour = jobInformation.deliveryItems[x];
            if (!networkBehaviour.Equals(null) && networkBehaviour.networkObject != null)
            {
                networkBehaviour.networkObject.Destroy();
            }
        }

        //Main handleing
        base.DestoryJob();
    }

    /// <summary>
    /// Reverses OnClientJobInformation for one player: it hides the endpoint icons, then each
    /// tracked item's minimap icon, arrow and world icon. GetComponent is used, so no component is
    /// created only to be hidden.
    /// </summary>
    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (jobInformation.deliveryItems != null)
        {
            //Endpoint
            MinimapIcon endpointMinimapIcon = deliveryEndpointTrigger.gameObject.GetComponent<MinimapIcon>();
            if (endpointMinimapIcon)
            {
                endpointMinimapIcon.Hide(playerController);
            }
            WorldIcon endpointWorldIcon = deliveryEndpointTrigger.gameObject.GetComponent<WorldIcon>();
            if (endpointWorldIcon)
            {
                endpointWorldIcon.Hide(playerController);
            }

            //Items
            for (int x = 0; x < jobInformation.deliveryItems.Count; x++)
            {
                HawkNetworkBehaviour networkBehaviour = jobInformation.deliveryItems[x];
                // Items whose data cannot be matched by asset id are left untouched.
                JobDeliveryItemData jobDeliveryItemData = GetDeliveryItemData(networkBehaviour);

                if (networkBehaviour != null && jobDeliveryItemData)
                {
                    //Minimap icon
                    MinimapIcon minimapIcon = networkBehaviour.gameObject.GetComponent<MinimapIcon>();
                    if (minimapIcon)
                    {
                        minimapIcon.Hide(playerController);
                    }

                    //Pointing arrows
                    PointingArrow pointingArrow = networkBehaviour.gameObject.GetComponentInChildren<PointingArrow>();
                    if (pointingArrow)
                    {
                        pointingArrow.Hide(playerController);
                    }

                    //World icon
                    WorldIcon worldIcon = networkBehaviour.gameObject.GetComponent<WorldIcon>();
                    if (worldIcon)
                    {
                        worldIcon.Hide(playerController);
                    }
                }
            }
        }
    }

    //RPCs
    //  Client
    protected virtual void ClientOnItemDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        // The RPC carries no payload, so the reader is never read.
        OnItemDelivered_Internal();
    }

    /// <summary>
    /// Shows the endpoint and every tracked item to one player. Icon components are created on
    /// first use and take their sprites from the endpoint sprite or the matched item data.
    /// </summary>
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (jobInformation.deliveryItems != null)
        {
            //Endpoint
            MinimapIcon endpointMinimapIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<MinimapIcon>();
            if (endpointMinimapIcon)
            {
                endpointMinimapIcon.Show(playerController);
                endpointMinimapIcon.SetIcon(deliveryEndpointIconSprite, MinimapCategory.ActiveJob);
                endpointMinimapIcon.SetClampToMinimap(true);
            }
            WorldIcon endpointWorldIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<WorldIcon>();
            if (endpointWorldIcon)
            {
                endpointWorldIcon.Show(playerController);
                endpointWorldIcon.SetSprite(deliveryEndpointIconSprite);
            }

            //Items
            for (int x = 0; x < jobInformation.deliveryItems.Count; x++)
            {
                HawkNetworkBehaviour networkBehaviour = jobInformation.deliveryItems[x];
                JobDeliveryItemData jobDeliveryItemData = GetDeliveryItemData(networkBehaviour);

                if (networkBehaviour != null && jobDeliveryItemData)
                {
                    //Minimap icon
                    MinimapIcon minimapIcon = networkBehaviour.gameObject.GetComponent<MinimapIcon>();
                    if (!minimapIcon)
                    {
                        minimapIcon = networkBehaviour.gameObject.AddComponent<MinimapIcon>();
                        // A newly added minimap icon is hidden for everyone first, so only players
                        // shown it explicitly can see it.
                        minimapIcon.HideAll();
                    }
                    if (minimapIcon)
                    {
                        minimapIcon.Show(playerController);
                        minimapIcon.SetIcon(jobDeliveryItemData.GetDeliveryItemSprite(), MinimapCategory.ActiveJob);
                        minimapIcon.SetClampToMinimap(true);
                    }

                    //Pointing arrows
                    PointingArrow pointingArrow = networkBehaviour.gameObject.GetComponentInChildren<PointingArrow>();
                    if (!pointingArrow)
                    {
                        // An arrow already under the item is reused and a new one is created only
                        // when none exists, so repeated calls don't stack arrows.
                        pointingArrow = PointingArrow.AttachCreateInstance(networkBehaviour.gameObject.transform, 1.5f, true);
                    }
                    if (pointingArrow)
                    {
                        pointingArrow.Show(playerController);
                    }

                    //World icon
                    WorldIcon worldIcon = networkBehaviour.gameObject.GetOrAddComponent<WorldIcon>();
                    if (worldIcon)
                    {
                        worldIcon.Show(playerController);
                        worldIcon.SetSprite(jobDeliveryItemData.GetDeliveryItemSprite());
                    }
                }
            }
        }
    }

    //////////////
    //GET SET
    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    public Transform[] GetDeliveryItemSpawnPoints()
    {
        return deliveryItemSpawnPoints;
    }

    public DeliveryEndpointTrigger GetDeliveryEndpointTrigger()
    {
        return deliveryEndpointTrigger;
    }

    /// <summary>
    /// The valid item data whose prefab the tracked item was spawned from, or null. Items join the
    /// list as their spawns finish (data that is not valid spawns none) and leave it when
    /// delivered, so an item's index is not its data's.
    /// </summary>
    private JobDeliveryItemData GetDeliveryItemData(HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour == null)
        {
            return null;
        }
        // The first valid entry with a matching asset id wins. If two entries share a prefab, both
        // items resolve to the earlier entry's sprite.
        return System.Array.Find(deliveryItemsData, (x) => x && x.IsValid() && x.GetDeliveryItemPrefab().GetComponent<HawkNetworkBehaviour>().GetAssetId() == networkBehaviour.GetAssetId());
    }

    public HawkNetworkBehaviour GetFirstDeliveryObjectInstance()
    {
        // Returns null while the list is empty, for example before spawn callbacks run or after
        // every item has been delivered.
        if (jobInformation.deliveryItems.Count > 0)
        {
            return jobInformation.deliveryItems[0];
        }
        return null;
    }

    //////////////
    //OTHER
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (deliveryItemSpawnPoints != null)
        {
            Gizmos.color = Color.magenta;

            for (int x = 0; x < deliveryItemSpawnPoints.Length; x++)
            {
                if (deliveryItemSpawnPoints[x])
                {
                    // Each point is drawn as a unit cube raised half a unit, so the cube rests on
                    // the point.
                    Gizmos.DrawWireCube(deliveryItemSpawnPoints[x].position + Vector3.up * 0.5f, Vector3.one);
                }
            }
        }
    }
}
