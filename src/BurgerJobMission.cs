/*
 * Runs a burger-making job for up to four players. The server picks MaxOrders random recipe
 * indices from potentialOrders, moves each player to an entry spawn and reveals the orders one at
 * a time. Each object that lands on the plate trigger is destroyed and judged against the current
 * order, and a matching ConstructedBurger adds moneyPerCompletedOrder to the per-player payout.
 * After the last order, the job completes only if every order shows Show_Complete. Order state
 * changes are applied locally and sent by RPC to each player's owner, where clients update the
 * order and play a bell or sound. Players who leave or finish are moved to an exit spawn and paid
 * the amount earned so far.
 */
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;

[RequireComponent(typeof(JobMissionTimer))]
public class BurgerJobMission : JobMission
{
    [Header("Burger Job")]

    [SerializeField]
    private Transform[] playerEnterSpawns = new Transform[MaxPlayers];
    [SerializeField]
    private Transform[] playerExitSpawns = new Transform[MaxPlayers];

    [SerializeField]
    private BurgerOrder[] orders = new BurgerOrder[MaxOrders];

    [SerializeField]
    private int moneyPerCompletedOrder = 5;

    private const int MaxPlayers = 4;

    private const int MaxOrders = 5;

    [SerializeField]
    private PlayerTriggerEvent quitEvent = null;

    [SerializeField]
    private JobBurgerRecipeData[] potentialOrders = null;

    [SerializeField]
    private ColliderTriggerEvent plateTriggerEvent = null;

    [SerializeField]
    private BurgerBell burgerBell = null;

    [SerializeField]
    private JobBurgerRecipeData spiderBurgerRecipeData = null;

    [SerializeField]
    private RewardPetData spiderBurgerPetReward = null;

    [SerializeField]
    private string burgerOmaticGuidStr = null;

    [Header("Sounds")]

    [SerializeField, EventRef()]
    private string successSound = "event:/Objects/BurgerJob/Objects_BurgerJob_BurgerSuccess";

    [SerializeField, EventRef()]
    private string failSound = "event:/Objects/BurgerJob/Objects_BurgerJob_BurgerFail";

    /// <summary>
    /// Returned as the job information message, so its orderIndex list carries each slot's recipe
    /// index to clients, letting them build the same orders.
    /// </summary>
    private BurgerJobInformation jobInformation = new BurgerJobInformation();

    /// <summary>
    /// Total earned so far by each player, not split between them: every player who leaves or
    /// finishes is paid this full amount.
    /// </summary>
    private int currentMoneyPerPlayer = 0;

    private System.Collections.Generic.List<HawkNetworkBehaviour> objectsToCleanUp = new System.Collections.Generic.List<HawkNetworkBehaviour>();

    /// <summary>
    /// Replaced in RegisterRPCs by the id the network object assigns to ClientBurgerOrderState.
    /// </summary>
    private byte RPC_CLIENT_BURGER_ORDER_STATE = 0;

    /// <summary>
    /// Slot of the order currently being judged; it is -1 until ServerJobStarted sets it to 0, and
    /// reaching MaxOrders ends the round.
    /// </summary>
    private int orderIndex = -1;

    protected override void Awake()
    {
        base.Awake();

        SetMaxPlayers(MaxPlayers);

        ReplaceProp[] props = GetComponentsInChildren<ReplaceProp>();
        foreach (ReplaceProp prop in props)
        {
            // Every replacement spawned by a child ReplaceProp is kept so that OnDestroy can
            // destroy its network object.
            prop.onSpawnedReplacement += (HawkNetworkBehaviour hawkNetworkBehaviour) =>
            {
                objectsToCleanUp.Add(hawkNetworkBehaviour);
            };
        }

        if (quitEvent)
        {
            quitEvent.onPlayerEntered.AddListener(OnQuitMarkerEntered);
        }

        if (plateTriggerEvent)
        {
            plateTriggerEvent.onTriggerEnter.AddListener(OnObjectOnPlate);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Hooks up at once if the machine is already registered, and also registers a callback
            // for when a component with that GUID is assigned later.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(Guid.Parse(burgerOmaticGuidStr));
            if (guidComponent)
            {
                OnBurgerOmaticAdded(guidComponent);
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(Guid.Parse(burgerOmaticGuidStr), OnBurgerOmaticAdded);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (burgerOmatic)
        {
            burgerOmatic.onBurgerCreated -= OnBurgerCreated;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_BURGER_ORDER_STATE = networkObject.RegisterRPC(ClientBurgerOrderState);
    }

    BurgerOmatic burgerOmatic = null;
    private void OnBurgerOmaticAdded(GUIDComponent guidComponent)
    {
        burgerOmatic = guidComponent.GetComponent<BurgerOmatic>();

        if (burgerOmatic)
        {
            // Removing before adding keeps a single subscription when this runs both from the
            // immediate lookup and from the assigned callback.
            burgerOmatic.onBurgerCreated -= OnBurgerCreated;
            burgerOmatic.onBurgerCreated += OnBurgerCreated;
        }
    }

    /// <summary>
    /// Only checks for the spider recipe; order judging happens on the plate, not here.
    /// </summary>
    private void OnBurgerCreated(ConstructedBurger burger)
    {
        if (spiderBurgerRecipeData != null)
        {
            if (spiderBurgerRecipeData.IsRecipe(burger.GetIngredients()))
            {
                if (spiderBurgerPetReward != null)
                {
                    spiderBurgerPetReward.Reward(GetControllersOnJob());
                }
            }
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        Array.Resize<Transform>(ref playerEnterSpawns, MaxPlayers);
        Array.Resize<Transform>(ref playerExitSpawns, MaxPlayers);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (objectsToCleanUp != null)
        {
            // Walks the tracked replacements backwards, skipping any that are already gone or have
            // no network object.
            for (int i = objectsToCleanUp.Count - 1; i >= 0; i--)
            {
                HawkNetworkBehaviour hawkNetworkBehaviour = objectsToCleanUp[i];
                if (hawkNetworkBehaviour != null && hawkNetworkBehaviour.networkObject != null)
                {
                    hawkNetworkBehaviour.networkObject.Destroy();
                }
            }
        }
    }

    protected override void ServerUpdate()
    {
        base.ServerUpdate();
    }

    protected override void ClientUpdate()
    {
        base.ClientUpdate();
    }

    /// <summary>
    /// Copies each slot's chosen recipe into its BurgerOrder, looked up by the index stored in
    /// jobInformation; StartJob calls this on the server and OnClientJobInformation calls it on
    /// clients.
    /// </summary>
    private void InitializeOrders()
    {
        for (int j = 0; j < orders.Length; j++)
        {
            JobBurgerRecipeData orderRecipeData = potentialOrders[(int)jobInformation.orderIndex[j]];

            BurgerOrder order = orders[j];
            if (order && orderRecipeData)
            {
                order.InitializeRecipe(orderRecipeData);
            }
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, System.Collections.Generic.List<PlayerController> controllers)
    {
        // Random.Range with int bounds excludes the upper bound, so with 3 recipes each drawn
        // index is 0, 1 or 2.
        if (potentialOrders != null && potentialOrders.Length > 0)
        {
            for (int i = 0; i < MaxOrders; i++)
            {
                jobInformation.orderIndex.Add((uint)UnityEngine.Random.Range(0, potentialOrders.Length));
            }
        }

        InitializeOrders();

        base.StartJob(jobDispensor, controllers);

        // With no recipes configured nothing was added, so the job fails right after it starts.
        if (jobInformation.orderIndex.Count == 0)
        {
            ServerJobFailed("No orders");
        }
    }

    /// <summary>
    /// Time of the last handled plate contact; contacts within 0.1 s of it are ignored, so an
    /// object touching with several colliders, or two objects arriving together, are judged once.
    /// </summary>
    private float time = 0.0f;
    private void OnObjectOnPlate(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (Time.time - time >= 0.1f)
        {
            time = Time.time;

            // A collider on a child object resolves to the DynamicObject on it or on a parent;
            // anything without one is ignored but still uses up the 0.1 s window, because the time
            // was already updated.
            DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
            if (dynamicObject && orderIndex < orders.Length)
            {
                // Remove thing from plate.
                dynamicObject.networkObject.Destroy();

                // Anything that is not a ConstructedBurger, or a burger that does not match the
                // recipe, counts as a fail for the current order.
                BurgerOrder.BurgerOrderState orderState = BurgerOrder.BurgerOrderState.Show_Fail;

                BurgerOrder currentOrder = orders[orderIndex];
                ConstructedBurger constructedBurger = dynamicObject as ConstructedBurger;
                if (constructedBurger && currentOrder)
                {
                    if (currentOrder.IsOrderCorrect(constructedBurger))
                    {
                        orderState = BurgerOrder.BurgerOrderState.Show_Complete;
                        currentMoneyPerPlayer += moneyPerCompletedOrder;
                    }
                }

                SetOrderState(currentOrder, orderState);

                // Every plate contact moves on to the next order, pass or fail; with five orders,
                // the fifth judged object leads to the end-of-job branch below.
                orderIndex++;
                if (orderIndex < MaxOrders)
                {
                    // The next order is shown after 1.5 s so the result of the previous one stays
                    // visible. The lambda uses the index as it was when the wait was queued, and
                    // leaves that order as it is if a later burger was judged on it meanwhile.
                    int nextOrderIndex = orderIndex;
                    StartCoroutine(NetworkCoroutine.Wait(1.5f, () =>
                    {
                        if (nextOrderIndex == orderIndex)
                        {
                            SetOrderState(orders[nextOrderIndex], BurgerOrder.BurgerOrderState.Show);
                        }
                    }));
                }
                else
                {
                    // After 1 s the job passes only if every slot shows Show_Complete; a single
                    // failed order fails the whole job.
                    StartCoroutine(NetworkCoroutine.Wait(1.0f, () =>
                    {
                        bool didNotCompleteAll = false;
                        for (int i = 0; i < orders.Length; i++)
                        {
                            BurgerOrder order = orders[i];
                            if (order.GetBurgerOrderState() != BurgerOrder.BurgerOrderState.Show_Complete)
                            {
                                didNotCompleteAll = true;
                                break;
                            }
                        }

                        if (didNotCompleteAll)
                        {
                            ServerJobFailed("Didn't complete all the orders to perfection");
                        }
                        else
                        {
                            ServerJobCompleted();
                        }
                    }));
                }
            }
        }
    }

    /// <summary>
    /// Checks the setup, moves each player into the kitchen, then reveals the first order.
    /// </summary>
    public override void ServerJobStarted()
    {
        base.ServerJobStarted();

        System.Collections.Generic.List<PlayerController> controllers = GetControllersOnJob();

        if (potentialOrders == null || potentialOrders.Length == 0)
        {
            ServerJobFailed("Job not setup properly");
            return;
        }

        if (orders == null || orders.Length == 0)
        {
            ServerJobFailed("Job not setup properly");
            return;
        }

        for (int i = 0; i < controllers.Count; i++)
        {
            PlayerController controller = controllers[i];
            if (controller)
            {
                // Losing a player's character makes them quit the job; OnServerPlayerLeftJob
                // removes this handler again.
                controller.onServerPlayerDestroyed += OnServerPlayerDestroyed;

                // Stop them using actions on job start...
                {
                    PlayerControllerInteractor interactor = controller.GetPlayerControllerInteractor();
                    if (interactor)
                    {
                        if (interactor.GetEnteredAction() is ActionEnterExitInteract enterExitInteract)
                        {
                            // Asks any player still inside an enter/exit action to leave it, so
                            // the check below can teleport them.
                            enterExitInteract.RequestExit(controller);
                        }
                    }
                }

                // Teleport the player's character to the enter spawn...
                {
                    PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
                    // A player who still has an entered action after the exit request, or who
                    // lacks a character or interactor, is quit from the job instead of being
                    // teleported.
                    if (playerCharacter && controller.GetPlayerControllerInteractor() && !controller.GetPlayerControllerInteractor().HasEnteredAction())
                    {
                        Transform playerEnterSpawn = playerEnterSpawns[i];
                        if (playerEnterSpawn)
                        {
                            playerCharacter.SetPlayerPositionAndRotation(playerEnterSpawn.position, playerEnterSpawn.rotation);
                        }
                        else
                        {
                            // A missing entry spawn for a slot fails the whole job and stops the
                            // loop, so later players are not moved and no order is revealed.
                            Debug.LogError(GetType().ToString() + " Player spawn is null at index: " + i, gameObject);
                            ServerJobFailed("Job Error!");
                            return;
                        }
                    }
                    else
                    {
                        QuitJob(controller);
                    }
                }
            }
        }

        orderIndex = 0;
        SetOrderState(orders[orderIndex], BurgerOrder.BurgerOrderState.Show);
    }

    /// <summary>
    /// Applies the state locally; on the server it also sends the slot index and state as bytes to
    /// the owner of each player on the job. ClientBurgerOrderState passes false so that a received
    /// state is not sent again.
    /// </summary>
    private void SetOrderState(BurgerOrder order, BurgerOrder.BurgerOrderState state, bool bServerReplicate = true)
    {
        if (!order)
        {
            return;
        }

        order.SetOrderState(state);

        if (networkObject.IsServer() && bServerReplicate)
        {
            // The order's slot is found by reference; an order not in the array is updated locally
            // but not sent.
            int orderIndex = System.Array.FindIndex(orders, (BurgerOrder x) => { return x == order; });
            if (orderIndex >= 0)
            {
                System.Collections.Generic.List<PlayerController> controllers = GetControllersOnJob();
                foreach (PlayerController controller in controllers)
                {
                    networkObject.SendRPC(RPC_CLIENT_BURGER_ORDER_STATE, controller.networkObject.GetOwner(), (byte)orderIndex, (byte)state);
                }
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        // The exit spawn and payout depend on the player's slot in controllersOnJob; a player who
        // is not found, or whose slot is past the exit array, is neither moved nor paid here.
        int playerIndex = controllersOnJob.FindIndex(x => x == playerController);
        if (playerIndex >= 0 && playerIndex < playerExitSpawns.Length)
        {
            Transform playerExitSpawn = playerExitSpawns[playerIndex];
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter && playerExitSpawn)
            {
                playerCharacter.SetPlayerPositionAndRotation(playerExitSpawn.position, playerExitSpawn.rotation);
                // The money bag appears one unit in front of the exit spawn, facing the same way.
                UnitySingleton<RewardManager>.Instance?.ServerReward(playerController, RewardType.MoneyBag, currentMoneyPerPlayer, playerExitSpawn.position + playerExitSpawn.forward, playerExitSpawn.rotation);
            }
        }

        base.ServerJobFinished(playerController);
    }

    protected override void OnServerPlayerLeftJob(PlayerController controller)
    {
        base.OnServerPlayerLeftJob(controller);

        controller.onServerPlayerDestroyed -= OnServerPlayerDestroyed;

        // Every leaving player goes to exit spawn 0 and is paid the current per-player amount.
        PlayerCharacter playerCharacter = controller.GetPlayerCharacter();
        if (playerCharacter && playerExitSpawns != null && playerExitSpawns.Length > 0)
        {
            Transform playerExitSpawn = playerExitSpawns[0];
            if (playerExitSpawn)
            {
                playerCharacter.SetPlayerPositionAndRotation(playerExitSpawn.position, playerExitSpawn.rotation);
                UnitySingleton<RewardManager>.Instance?.ServerReward(controller, RewardType.MoneyBag, currentMoneyPerPlayer, playerExitSpawn.position + playerExitSpawn.forward, playerExitSpawn.rotation);
            }
        }
    }

    private void OnServerPlayerDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        QuitJob(playerController);
    }

    private void OnQuitMarkerEntered(PlayerCharacter playerCharacter)
    {
        // Only the server reacts, passing the player to ServerShowRequestQuit rather than quitting
        // them directly.
        if (networkObject != null && networkObject.IsServer() && playerCharacter)
        {
            PlayerController controller = playerCharacter.GetPlayerController();
            if (controller)
            {
                ServerShowRequestQuit(controller);
            }
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (jobInformation == null)
        {
            return;
        }

        // Orders are built only when the received list holds one recipe index per order slot.
        if (jobInformation.orderIndex.Count != orders.Length)
        {
            return;
        }

        InitializeOrders();
    }

    private void ClientBurgerOrderState(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the slot index and then the state, one byte each, in the order SetOrderState sends
        // them.
        uint orderIndex = reader.ReadByte();
        BurgerOrder.BurgerOrderState orderState = (BurgerOrder.BurgerOrderState)reader.ReadByte();

        if (orderIndex >= 0 && orderIndex < orders.Length)
        {
            SetOrderState(orders[orderIndex], orderState, false);
        }

        // A newly shown order rings the bell, while a judged order plays the fail or success
        // sound.
        if (orderState == BurgerOrder.BurgerOrderState.Show)
        {
            if (burgerBell)
            {
                burgerBell.PlayBurgerBell();
            }
        }
        else if (orderState == BurgerOrder.BurgerOrderState.Show_Fail)
        {
            RuntimeManager.PlayOneShot(failSound);
        }
        else if (orderState == BurgerOrder.BurgerOrderState.Show_Complete)
        {
            RuntimeManager.PlayOneShot(successSound);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        // Entry spawns are drawn in blue and exit spawns in cyan as one-unit cubes raised half a
        // unit, so each cube's base rests on its spawn point.
        Gizmos.color = Color.blue;
        if (playerEnterSpawns != null)
        {
            foreach (Transform playerSpawn in playerEnterSpawns)
            {
                if (playerSpawn)
                {
                    Gizmos.DrawWireCube(playerSpawn.position + Vector3.up * 0.5f, Vector3.one);
                }
            }
        }

        Gizmos.color = Color.cyan;
        if (playerExitSpawns != null)
        {
            foreach (Transform playerSpawn in playerExitSpawns)
            {
                if (playerSpawn)
                {
                    Gizmos.DrawWireCube(playerSpawn.position + Vector3.up * 0.5f, Vector3.one);
                }
            }
        }
    }
}
