/*
 * Runs an ice cream order job. At start the server draws a random queue of ice cream type indexes,
 * fills the display slots from it, and spawns each player at the spawn point with the same index.
 * A bucket entering the delivery trigger is compared with the displayed slots. A match counts a
 * delivery and refills that slot from the queue. A miss sends the failure sound. Either way the
 * bucket and its scoops are destroyed. Once the queue is used up and every slot is empty the job
 * ends, and each finishing player is moved to the next exit point and paid per delivery.
 */
using UnityEngine;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine.Events;

public class IceCreamJobMission : JobMission
{
    private byte RPC_CLIENT_ON_SUCCESSFUL_DELIVERY;
    private byte RPC_CLIENT_ON_FAILED_DELIVERY;
    private byte RPC_CLIENT_UPDATE_ORDERS;

    [SerializeField]
    private int maxOrders = 5;
    [SerializeField]
    private int moneyPerOrder = 5; // Money per ice cream delivered
    [SerializeField]
    private IceCreamJobOrderScriptableObject[] typesOfIceCream;
    [SerializeField]
    private ColliderTriggerEvent deliveryTrigger;
    [SerializeField]
    private PlayerTriggerEvent quitTrigger;
    [SerializeField]
    private IceCreamOrderDisplay orderDisplay;
    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField]
    private PlayerCharacterSpawnPoint[] exitPoints;

    [SerializeField, FMODUnity.EventRef]
    private string deliverySound;
    [SerializeField, FMODUnity.EventRef]
    private string failureSound;

    private IceCreamJobInformation jobInformation = new IceCreamJobInformation();
    private IceCreamJobOrderDisplay orderDisplayData = new IceCreamJobOrderDisplay();
    /// <summary>
    /// Queue of indexes into typesOfIceCream. nextOrderIndex is the position of the next unused
    /// entry.
    /// </summary>
    private short[] allOrdersIndexes;
    private short nextOrderIndex;

    /// <summary>
    /// Index of the next exit point to use. It moves forward once for each player who finishes.
    /// </summary>
    private int exitCount = 0;
    /// <summary>
    /// Together with previousBucketTime, this ignores repeat trigger entries from the same bucket.
    /// </summary>
    private IceCreamBucket previousBucket;
    private float previousBucketTime;

    protected override void Awake()
    {
        base.Awake();

        // Caps the player count so each player has both a spawn point and an exit point. For
        // example, 4 spawns and 3 exits allow 3 players.
        maxPlayers = (uint)Mathf.Min(spawnPoints.Length, exitPoints.Length);
    }
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_SUCCESSFUL_DELIVERY = networkObject.RegisterRPC(ClientOnSuccessfulDelivery);
        RPC_CLIENT_ON_FAILED_DELIVERY = networkObject.RegisterRPC(ClientOnFailedDelivery);
        RPC_CLIENT_UPDATE_ORDERS = networkObject.RegisterRPC(ClientUpdatOrders);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (deliveryTrigger)
        {
            // Listeners are attached on every peer, and the handlers themselves return early when
            // not on the server.
            deliveryTrigger.onTriggerEnter.AddListener(OnDeliveryTriggerEnter);
        }
        if (quitTrigger)
        {
            quitTrigger.onPlayerEntered.AddListener(OnPlayerEnteredQuitTrigger);
        }
    }

    private void OnPlayerEnteredQuitTrigger(PlayerCharacter playerCharacter)
    {
        if (networkObject == null || networkObject.IsServer() == false || !playerCharacter)
        {
            return;
        }
        PlayerController playerController = playerCharacter.GetPlayerController();
        if (playerController)
        {
            ServerShowRequestQuit(playerController);
        }
    }
    protected override void OnDisable()
    {
        base.OnDisable();
    }
    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        CreateOrderList();

        BaseGamemode baseGamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        if (baseGamemode)
        {
            for (int j = 0; j < controllers.Count; j++)
            {
                // Player j is spawned at spawnPoints[j], which relies on maxPlayers limiting the
                // number of controllers. Customisation is switched off for the job's characters.
                baseGamemode.SpawnPlayerCharacter(controllers[j], (playerCharacter) =>
                {
                    if (playerCharacter)
                    {
                        CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                        if (characterCustomize)
                        {
                            characterCustomize.SetAllowCustoms(this, false);
                        }
                    }
                }, spawnPoints[j]);
            }
        }

        base.StartJob(jobDispensor, controllers);
    }
    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        // If the player is destroyed during the job, the job is quit for them.
        playerController.onServerPlayerDestroyed += OnServerPlayerDestroyed;
    }
    private void OnServerPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        QuitJob(playerController);
    }
    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        playerController.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

        BaseGamemode baseGamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        // Exit points are handed out in the order players finish. A player who finishes after they
        // run out is neither respawned nor paid here.
        if (exitPoints.Length > exitCount && baseGamemode)
        {
            var exitPoint = exitPoints[exitCount++];
            baseGamemode.SpawnPlayerCharacter(playerController, null, exitPoint);

            Transform point = exitPoint.GetSpawnTransform();
            if (point)
            {
                // For example, 4 deliveries at 5 pay 20, spawned one unit in front of and above
                // the exit point.
                UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.deliveried * moneyPerOrder, point.position + point.forward + point.up);
            }
        }
    }
    /// <summary>
    /// For example, with maxOrders 5 and 3 slots, the queue [a,b,c,d,e] fills the slots as [a,b,c]
    /// with nextOrderIndex 3. With maxOrders 2 and 3 slots, the slots are [a,b,-1].
    /// </summary>
    private void CreateOrderList()
    {
        allOrdersIndexes = new short[maxOrders];
        nextOrderIndex = 0;
        int i = 0;
        for (; i < maxOrders; i++)
        {
            allOrdersIndexes[i] = (short)Random.Range(0, typesOfIceCream.Length);
        }

        int maxOrdersAllowed = orderDisplay.GetMaxOrdersAllowedOnScreen();
        orderDisplayData.orders = new short[maxOrdersAllowed];

        int maxOrdersCanDisplay = Mathf.Min(maxOrders, maxOrdersAllowed);
        for (i = 0; i < maxOrdersCanDisplay; i++)
        {
            orderDisplayData.orders[i] = allOrdersIndexes[nextOrderIndex++];
        }
        for (; i < maxOrdersAllowed; i++)
        {
            orderDisplayData.orders[i] = -1;
        }

        ServerSendOrders();
    }
    private void ServerSendOrders()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // Sent to all receivers as one serialized blob, which ClientUpdatOrders reads back with
        // ReadBytesAndSize.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_ORDERS, true, RPCRecievers.All, orderDisplayData.SerializeNonAlloc());
    }
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        List<PlayerController> localPlayers = GetLocalControllersOnJob();
        // The shared display is redrawn once per message: for the first local player on the job,
        // or on every call when no player is local.
        if (localPlayers.Count == 0 || localPlayers[0] == playerController)
        {
            UpdateDisplay();
        }

        if (objective)
        {
            objective.SetJobObjective("Amount earned: $" + (jobInformation.deliveried * moneyPerOrder).ToString(), playerController);
        }
    }
    private void OnIceCreamBucketDelivered(IceCreamBucket iceCreamBucket)
    {
        List<IceCreamScoop> allScoops = iceCreamBucket.GetIceCreamScoops();

        // Entries for scoops without a renderer keep the default data value.
        IceCreamData[] iceCreamDatas = new IceCreamData[allScoops.Count];
        for (int i = 0; i < allScoops.Count; i++)
        {
            IceCreamScoopRenderer scoop = allScoops[i].GetComponent<IceCreamScoopRenderer>();
            if (scoop)
            {
                iceCreamDatas[i] = scoop.GetIceCreamData();
            }
        }

        short orderid = GetOrderIDWhichIsTheSame(iceCreamDatas);
        // A negative result means no displayed order matched.
        if (orderid >= 0)
        {
            OnIceCreamSuccessfullyDelivered();

            // NextOrder returns false once the queue is used up. The job ends only when every
            // displayed slot is also empty.
            if (NextOrder(orderid) == false)
            {
                if (HasFinishedAllOrders())
                {
                    ServerOnFinishedIceCreamJob();
                }
            }
        }
        else
        {
            OnIceCreamFailedDelivered();
        }

        // The bucket and its scoops are destroyed whether or not the delivery matched.
        iceCreamBucket.GetComponent<HawkNetworkBehaviour>().networkObject.Destroy();

        for (int i = 0; i < allScoops.Count; i++)
        {
            HawkNetworkBehaviour destroyable = allScoops[i].GetComponent<HawkNetworkBehaviour>();
            if (destroyable)
            {
                destroyable.networkObject.Destroy();
            }
        }

        ServerSendJobInformation();
    }
    private void UpdateDisplay(short forceUpdateOrderid = -1)
    {
        if (orderDisplay && orderDisplayData.orders != null)
        {
            for (int i = 0; i < orderDisplayData.orders.Length; i++)
            {
                short iceCreamID = orderDisplayData.orders[i];
                if (iceCreamID >= 0)
                {
                    IceCreamJobOrderScriptableObject iceCreamOrder = typesOfIceCream[iceCreamID];
                    if (iceCreamOrder)
                    {
                        // Only the slot equal to forceUpdateOrderid gets the force flag. The
                        // default of -1 flags none.
                        orderDisplay.Set(i, iceCreamOrder, forceUpdateOrderid != -1 && forceUpdateOrderid == i);
                    }
                }
                else
                {
                    orderDisplay.SetEmpty(i);
                }
            }
        }
    }
    /// <summary>
    /// Returns a slot index, not a type index. The lowest matching slot wins, so when two identical
    /// orders are displayed, the first one is filled first.
    /// </summary>
    private short GetOrderIDWhichIsTheSame(IceCreamData[] iceCreamDatas)
    {
        for (short i = 0; i < orderDisplayData.orders.Length; i++)
        {
            short iceCreamID = orderDisplayData.orders[i];
            if (iceCreamID >= 0)
            {
                IceCreamJobOrderScriptableObject iceCreamOrder = typesOfIceCream[iceCreamID];
                if (iceCreamOrder && iceCreamOrder.IsSame(iceCreamDatas))
                {
                    return i;
                }
            }
        }

        return -1;
    }
    private bool NextOrder(short orderid)
    {
        // Clients use this to know which slot changed and pass it to UpdateDisplay.
        orderDisplayData.orderUpdateid = orderid;
        // For example, with a queue of length 5 and nextOrderIndex at 5, the matched slot is
        // emptied instead of refilled, and false is returned.
        if (nextOrderIndex >= allOrdersIndexes.Length)
        {
            orderDisplayData.orders[orderid] = -1;
            orderDisplayData.orderUpdateid = orderid;

            ServerSendOrders();
            return false;
        }

        orderDisplayData.orders[orderid] = allOrdersIndexes[nextOrderIndex++];
        ServerSendOrders();

        return true;
    }
    private bool HasFinishedAllOrders()
    {
        for (int i = 0; i < orderDisplayData.orders.Length; i++)
        {
            if (orderDisplayData.orders[i] >= 0)
            {
                return false;
            }
        }

        return true;
    }

    private void OnIceCreamFailedDelivered()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        IterateControllersOnJob(controller =>
        {
            networkObject.SendRPC(RPC_CLIENT_ON_FAILED_DELIVERY, controller.networkObject.GetOwner());
        });
    }
    private void OnIceCreamSuccessfullyDelivered()
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        jobInformation.deliveried++;

        IterateControllersOnJob(controller =>
        {
            networkObject.SendRPC(RPC_CLIENT_ON_SUCCESSFUL_DELIVERY, controller.networkObject.GetOwner());
        });
    }

    private void ServerOnFinishedIceCreamJob()
    {
        // Each successful delivery adds one. For example, with maxOrders 5, five matched buckets
        // are needed to complete the job.
        if (jobInformation.deliveried >= maxOrders)
        {
            ServerJobCompleted();
        }
        else
        {
            ServerJobFailed("Didn't complete enough orders");
        }
    }
    private void OnDeliveryTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }
        IceCreamBucket iceCreamBucket = collider.GetComponentElseParent<IceCreamBucket>();
        if (iceCreamBucket)
        {
            // The same bucket entering again within 0.5 seconds is ignored, which stops several of
            // its colliders from delivering it more than once.
            if (iceCreamBucket != previousBucket || Time.time - previousBucketTime >= 0.5f)
            {
                previousBucketTime = Time.time;
                previousBucket = iceCreamBucket;

                OnIceCreamBucketDelivered(iceCreamBucket);
            }
        }
    }

    private void ClientUpdatOrders(HawkNetReader reader, HawkRPCInfo info)
    {
        // The orders message arrives as a length-prefixed blob read from the RPC data.
        orderDisplayData.Deserialize(reader.ReadBytesAndSize());
        UpdateDisplay(orderDisplayData.orderUpdateid);
    }
    private void ClientOnFailedDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        // Played only on the clients of players on the job, since the server sends this RPC to
        // each of their owners.
        if (string.IsNullOrEmpty(failureSound) == false)
        {
            FMODUnity.RuntimeManager.PlayOneShot(failureSound);
        }
    }
    private void ClientOnSuccessfulDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(deliverySound) == false)
        {
            FMODUnity.RuntimeManager.PlayOneShot(deliverySound);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
