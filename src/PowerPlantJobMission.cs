/*
 * Runs a job in which players feed barrels to a monster at a power plant. When the job starts, the
 * server turns on the conveyor belts, prop dispensers, pipes and flash lights found under the
 * power plant GUID and the monster belt. It then records each prop the dispensers spawn and tells
 * every player on the job to mark that prop. Any dynamic object that enters the delivery trigger
 * is pulled into the mouth by FixedUpdate, where spawned props count toward the target and
 * anything else makes the monster puke. Teardown goes through DestoryJob, which sends the monster
 * away and runs the base teardown once it has left or the dispensor starts another job.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class PowerPlantJobMission : JobMission
{
    /// <summary>
    /// Thresholds for the local fed-barrel stat: reaching 25 or 50 unlocks the matching achievement
    /// in ClientToxicWasteBarrelEaten, and 50 also grants the pet reward.
    /// </summary>
    public const int Stat_FeedMonster_25_Barrels = 25;
    public const int Stat_FeedMonster_50_Barrels = 50;

    /// <summary>
    /// Parsed with Guid.Parse in OnEnable and OnDisable, so it must hold a well-formed GUID or
    /// those calls throw; ServerSetPowerPlantState also uses it to find the plant's component
    /// trees.
    /// </summary>
    [SerializeField]
    private string powerPlantGUID;
    [SerializeField]
    private Sprite propDeliveryPointIconSprite;
    [SerializeField]
    private ColliderTriggerEvent deliveryEndpointTrigger;
    [SerializeField]
    private Transform insideMouthTransform;
    [SerializeField]
    private string monsterConveyorBeltGUID;
    [SerializeField]
    private PowerPlantJobToxicMonsterAnimation toxicMonsterAnimation;
    [SerializeField]
    private BaseParticle pukeParticle;

    [Space(8)]
    [SerializeField]
    private int propDeliveryCount = 5;

    /// <summary>
    /// Money per delivered prop, e.g. 5 delivered at 10 each gives a money bag worth 50 in
    /// ServerJobFinished.
    /// </summary>
    [SerializeField]
    private int perBarrelMoney = 10;

    /// <summary>
    /// Holds propDeliveredCount; GetJobInformationMessage returns this object as the job
    /// information for clients.
    /// </summary>
    private PowerPlantJobInformation jobInformation = new PowerPlantJobInformation();

    /// <summary>
    /// Props spawned by the dispensers while the plant runs; membership decides whether an eaten
    /// object counts as a delivery, and entries still listed are destroyed when the job finishes.
    /// </summary>
    private List<HawkNetworkBehaviour> spawnedBehaviours = new List<HawkNetworkBehaviour>();

    /// <summary>
    /// RPC ids filled in by RegisterRPCs; they are needed before any SendRPC in this class.
    /// </summary>
    private byte RPC_CLIENT_PROP_SPAWNED;
    private byte RPC_CLIENT_PLAY_EAT_ANIMATION;
    private byte RPC_CLIENT_MONSTER_LEAVE;
    private byte RPC_CLIENT_TOXIC_WASTE_BARREL_EATEN;
    private byte RPC_CLIENT_PUKE;

    /// <summary>
    /// Units per second; with a 0.02 s fixed step a body moves at most 0.04 units per physics step.
    /// </summary>
    private const float ToMouthSpeed = 2f;

    /// <summary>
    /// Bodies being dragged to the mouth; added by the delivery trigger and removed once they are
    /// within 0.1 units of the mouth.
    /// </summary>
    private List<Rigidbody> toMouthBodies = new List<Rigidbody>();

    /// <summary>
    /// Last state the server applied; reapplied when the plant or monster belt registers its GUID
    /// component later.
    /// </summary>
    private bool bPowerPlantOn = false;

    /// <summary>
    /// Set once by DestoryJob; from then on finish handling and rewards are skipped, and it allows
    /// the deferred base teardown to run.
    /// </summary>
    private bool bDestroyMission = false;

    /// <summary>
    /// Limits puke RPCs to one per second of game time.
    /// </summary>
    private float lastPukeTime = 0f;

    protected override void Awake()
    {
        base.Awake();

        if (deliveryEndpointTrigger)
        {
            // The delivery trigger is wired here, so bodies are collected on every peer where the
            // trigger fires; only the server moves and destroys them.
            deliveryEndpointTrigger.onTriggerEnter.AddListener(OnDeliveryTriggerEnter);
        }

        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.onMonsterExited += OnMonsterExited;
            // The monster starts its entry as soon as the mission object wakes, before any job has
            // started.
            toxicMonsterAnimation.MonsterEnter();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Assigned callbacks let GUID objects that register after this mission still receive the
        // current power state.
        GUIDComponentManager.Instance.AddAssignedCallback(Guid.Parse(powerPlantGUID), OnPowerPlantAssigned);
        GUIDComponentManager.Instance.AddAssignedCallback(Guid.Parse(monsterConveyorBeltGUID), OnMonsterConveyorBeltAssigned);
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        GUIDComponentManager.Instance.RemoveAssignedCallback(Guid.Parse(powerPlantGUID), OnPowerPlantAssigned);
        GUIDComponentManager.Instance.RemoveAssignedCallback(Guid.Parse(monsterConveyorBeltGUID), OnMonsterConveyorBeltAssigned);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // This handler is only added by DestoryJob on the server, so it is removed here.
        if (jobDispensor)
        {
            jobDispensor.onServerJobStarted -= OnServerJobStarted;
        }

        // Bodies still being pulled are released from kinematic mode and have their network
        // objects destroyed.
        for (int i = this.toMouthBodies.Count - 1; i >= 0; i--)
        {
            Rigidbody body = this.toMouthBodies[i];
            if (body)
            {
                body.isKinematic = false;

                DynamicObject dynamicObject = body.GetComponent<DynamicObject>();
                if (dynamicObject && dynamicObject.networkObject != null)
                {
                    dynamicObject.networkObject.Destroy();
                }
            }
        }
    }

    /// <summary>
    /// Raised by the monster animation when it finishes leaving: hides the monster and, on the
    /// server, completes the base teardown if DestoryJob asked for it.
    /// </summary>
    private void OnMonsterExited()
    {
        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.gameObject.SetActive(false);
        }

        if (networkObject != null && networkObject.IsServer())
        {
            if (bDestroyMission)
            {
                base.DestoryJob();
            }
        }
    }

    /// <summary>
    /// Deferred teardown. The first call marks the mission and disables the component, which stops
    /// FixedUpdate and triggers OnDisable to drop the GUID callbacks. On the server it also listens
    /// for the dispensor's next job start, then tells all clients to play the exit. The base
    /// DestoryJob runs later, from OnMonsterExited or OnServerJobStarted. Repeat calls return
    /// early.
    /// </summary>
    protected override void DestoryJob()
    {
        if (bDestroyMission)
        {
            return;
        }

        bDestroyMission = true;
        enabled = false;

        if (networkObject != null && networkObject.IsServer())
        {
            jobDispensor.onServerJobStarted += OnServerJobStarted;
        }

        networkObject.SendRPC(RPC_CLIENT_MONSTER_LEAVE, RPCRecievers.AllClients);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PROP_SPAWNED = networkObject.RegisterRPC(ClientPropSpawned);
        RPC_CLIENT_PLAY_EAT_ANIMATION = networkObject.RegisterRPC(ClientPlayEatAnimation);
        RPC_CLIENT_MONSTER_LEAVE = networkObject.RegisterRPC(ClientMonsterLeave);
        RPC_CLIENT_TOXIC_WASTE_BARREL_EATEN = networkObject.RegisterRPC(ClientToxicWasteBarrelEaten);
        RPC_CLIENT_PUKE = networkObject.RegisterRPC(ClientPuke);
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // Base setup runs first, then the server powers on the plant; on clients
        // ServerSetPowerPlantState does nothing.
        ServerSetPowerPlantState(true);
    }

    /// <summary>
    /// Second path to finishing a pending teardown: if the dispensor starts a job before the
    /// monster's exit animation ends, the base teardown runs right away.
    /// </summary>
    private void OnServerJobStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            if (bDestroyMission)
            {
                base.DestoryJob();
            }
        }
    }

    /// <summary>
    /// Turns the plant off and destroys the spawned props that were never eaten; skipped once
    /// teardown has begun.
    /// </summary>
    protected override void OnServerJobFinished()
    {
        if (bDestroyMission)
        {
            return;
        }

        base.OnServerJobFinished();

        ServerSetPowerPlantState(false);

        foreach (HawkNetworkBehaviour behaviour in spawnedBehaviours)
        {
            if (behaviour && behaviour.networkObject != null)
            {
                behaviour.networkObject.Destroy();
            }
        }
    }

    /// <summary>
    /// Pays delivered count times perBarrelMoney as a money bag placed 3 units above the player; no
    /// reward if the player has no transform or once teardown has begun.
    /// </summary>
    protected override void ServerJobFinished(PlayerController playerController)
    {
        if (bDestroyMission)
        {
            return;
        }

        base.ServerJobFinished(playerController);

        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            if (UnitySingleton<RewardManager>.Instance != null)
            {
                UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.propDeliveredCount * perBarrelMoney, playerTransform.position + Vector3.up * 3f, Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// Hides the delivery point icons for that player only.
    /// </summary>
    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (deliveryEndpointTrigger)
        {
            MinimapIcon minimapIcon = deliveryEndpointTrigger.gameObject.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                minimapIcon.Hide(playerController);
            }

            WorldIcon worldIcon = deliveryEndpointTrigger.gameObject.GetComponent<WorldIcon>();
            if (worldIcon)
            {
                worldIcon.Hide(playerController);
            }
        }
    }

    /// <summary>
    /// Adds minimap and world icons to the delivery trigger if they are absent and shows them for
    /// this player, then writes progress such as "Toxic Waste Disposed 2 / 5".
    /// </summary>
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (deliveryEndpointTrigger)
        {
            MinimapIcon minimapIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<MinimapIcon>();
            if (minimapIcon)
            {
                minimapIcon.Show(playerController);
                minimapIcon.SetIcon(propDeliveryPointIconSprite, MinimapCategory.ActiveJob);
                minimapIcon.SetClampToMinimap(true);
            }

            WorldIcon worldIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<WorldIcon>();
            if (worldIcon)
            {
                worldIcon.Show(playerController);
                worldIcon.SetSprite(propDeliveryPointIconSprite);
            }
        }

        if (objective && jobInformation != null)
        {
            objective.SetJobObjective("Toxic Waste Disposed " + jobInformation.propDeliveredCount + " / " + propDeliveryCount, playerController, true);
        }
    }

    /// <summary>
    /// Server only: reapplies the stored state to the whole plant tree when a plant component
    /// registers.
    /// </summary>
    private void OnPowerPlantAssigned(GUIDComponent guidComponent)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            ServerSetPowerPlantState(bPowerPlantOn);
        }
    }

    /// <summary>
    /// Runs with no server check, so every peer sets the monster belt to its own bPowerPlantOn.
    /// </summary>
    private void OnMonsterConveyorBeltAssigned(GUIDComponent guidComponent)
    {
        ConveyorBeltPlatform conveyorBelt = guidComponent.GetComponent<ConveyorBeltPlatform>();
        if (conveyorBelt)
        {
            conveyorBelt.SetIsOn(bPowerPlantOn);
        }
    }

    /// <summary>
    /// Server only. Stores the state, then for every component registered under the plant GUID
    /// toggles all belts, dispensers, pipes and flash lights in its children, including inactive
    /// ones. Finally it sets the belt on each component under the monster belt GUID.
    /// </summary>
    private void ServerSetPowerPlantState(bool bOn)
    {
        if (powerPlantGUID == null)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        bPowerPlantOn = bOn;

        List<GUIDComponent> guidComponents = GUIDComponentManager.Instance.GetGUIDComponents(powerPlantGUID);
        if (guidComponents != null)
        {
            foreach (GUIDComponent guidComponent in guidComponents)
            {
                //Set Conveyor Belt State
                foreach (ConveyorBeltPlatform conveyorBelt in guidComponent.GetComponentsInChildren<ConveyorBeltPlatform>(true))
                {
                    if (conveyorBelt)
                    {
                        conveyorBelt.SetIsOn(bOn);
                    }
                }

                //Set Prop Dispenser State
                foreach (PropDispenser propDispenser in guidComponent.GetComponentsInChildren<PropDispenser>(true))
                {
                    if (propDispenser)
                    {
                        propDispenser.SetRunning(bOn);

                        if (bOn)
                        {
                            // Removing before adding leaves a single handler when the plant is
                            // switched on repeatedly, e.g. by OnPowerPlantAssigned.
                            propDispenser.onPropSpawned -= OnServerPropSpawned;
                            propDispenser.onPropSpawned += OnServerPropSpawned;
                        }
                        else
                        {
                            propDispenser.onPropSpawned -= OnServerPropSpawned;
                        }
                    }
                }

                //Set Service Pipes State
                foreach (PowerPlantPipes pipes in guidComponent.GetComponentsInChildren<PowerPlantPipes>(true))
                {
                    if (pipes)
                    {
                        pipes.SetShaking(bOn);
                    }
                }

                //Set Flash Light State
                foreach (FlashLightInterval flashLight in guidComponent.GetComponentsInChildren<FlashLightInterval>(true))
                {
                    if (flashLight)
                    {
                        flashLight.SetRunning(bOn);
                    }
                }
            }
        }

        guidComponents = GUIDComponentManager.Instance.GetGUIDComponents(monsterConveyorBeltGUID);
        if (guidComponents != null)
        {
            foreach (GUIDComponent guidComponent in guidComponents)
            {
                //Set Conveyor Belt State
                ConveyorBeltPlatform conveyorBelt = guidComponent.GetComponent<ConveyorBeltPlatform>();
                if (conveyorBelt)
                {
                    conveyorBelt.SetIsOn(bOn);
                }
            }
        }
    }

    /// <summary>
    /// For each player on the job, sends that player's owner the player id and the prop id so the
    /// local client can add a pointing arrow. The prop is recorded even when its network object is
    /// null, in which case no RPC is sent.
    /// </summary>
    private void OnServerPropSpawned(GameObject spawnedProp)
    {
        if (networkObject == null)
        {
            return;
        }

        HawkNetworkBehaviour hawkNb = spawnedProp.GetComponent<HawkNetworkBehaviour>();
        if (hawkNb)
        {
            HawkNetworkObject behaviourNetworkObject = hawkNb.networkObject;
            if (behaviourNetworkObject != null)
            {
                IterateControllersOnJob((x) =>
                {
                    networkObject.SendRPC(RPC_CLIENT_PROP_SPAWNED, x.networkObject.GetOwner(), x.networkObject.GetNetworkID(), behaviourNetworkObject.GetNetworkID());
                });
            }

            spawnedBehaviours.Add(hawkNb);
        }
    }

    /// <summary>
    /// Server only. Loops backwards because bodies are removed inside the loop. A body 1 unit from
    /// the mouth moving 0.04 per step gets within 0.1 after 23 steps, then leaves the list and is
    /// destroyed.
    /// </summary>
    private void FixedUpdate()
    {
        if (networkObject != null && networkObject.IsServer() && insideMouthTransform)
        {
            Vector3 insideMouthPosition = insideMouthTransform.position;
            for (int i = this.toMouthBodies.Count - 1; i >= 0; i--)
            {
                Rigidbody body = this.toMouthBodies[i];
                if (body && body)
                {
                    Vector3 targetPostion = Vector3.MoveTowards(body.position, insideMouthPosition, Time.fixedDeltaTime * ToMouthSpeed);

                    // Kinematic bodies ignore gravity and collisions, so MovePosition alone sets
                    // where the body goes.
                    body.isKinematic = true;

                    body.MovePosition(targetPostion);

                    if (Vector3.Distance(targetPostion, insideMouthPosition) <= 0.1f)
                    {
                        this.toMouthBodies.RemoveAt(i);

                        DynamicObject dynamicObject = body.GetComponent<DynamicObject>();
                        if (dynamicObject)
                        {
                            // Removing the prop from spawnedBehaviours both checks it was spawned
                            // by a dispenser and stops it from being counted a second time.
                            if (spawnedBehaviours.Remove(dynamicObject))
                            {
                                //Networked Prop Delivered
                                OnPropDelivered(dynamicObject);
                            }
                            else
                            {
                                //Non Prop Destroyed, Play Puke Sound
                                if (Time.time - lastPukeTime >= 1f)
                                {
                                    lastPukeTime = Time.time;
                                    networkObject.SendRPC(RPC_CLIENT_PUKE, RPCRecievers.AllClients);
                                }
                            }

                            dynamicObject.networkObject.Destroy();
                        }
                    }
                }
            }
        }
    }

    private void OnDeliveryTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // The DynamicObject may sit on the collider or on a parent, so objects with child
        // colliders are found.
        DynamicObject dynamicObject = collider.gameObject.GetComponentElseParent<DynamicObject>();
        if (dynamicObject)
        {
            Rigidbody body = dynamicObject.GetComponent<Rigidbody>();
            // The Contains check stops a body with several colliders from being added twice and
            // replaying the eat animation.
            if (!toMouthBodies.Contains(body))
            {
                toMouthBodies.Add(body);

                ServerPlayEatAnimation();
            }
        }
    }
    //PropDelivered
    private void OnPropDelivered(HawkNetworkBehaviour networkBehaviour)
    {
        if (jobInformation.propDeliveredCount >= propDeliveryCount)
        {
            return;
        }

        if (jobInformation != null)
        {
            int updatedPropDeliveredCount = ++jobInformation.propDeliveredCount;
            ServerSendJobInformation();

            IterateControllersOnJob((x) =>
            {
                networkObject.SendRPC(RPC_CLIENT_TOXIC_WASTE_BARREL_EATEN, x.networkObject.GetOwner(), x.networkObject.GetNetworkID());
            });

            if (updatedPropDeliveredCount >= propDeliveryCount)
            {
                ServerJobCompleted();

                return;
            }
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    /// <summary>
    /// Public entry point that does nothing off the server.
    /// </summary>
    public void ServerPlayEatAnimation()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_EAT_ANIMATION, RPCRecievers.AllClients);
        }
    }

    #region Networking
    /// <summary>
    /// The clients play the exit, and its end comes back through onMonsterExited into
    /// OnMonsterExited.
    /// </summary>
    private void ClientMonsterLeave(HawkNetReader reader, HawkRPCInfo info)
    {
        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.MonsterExit();
        }
    }

    private void ClientPlayEatAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.MonsterEat();
        }
    }

    private void ClientPropSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the values in the order OnServerPropSpawned wrote them: player id, then prop id.
        uint contollerNetworkID = reader.ReadUInt32();
        uint networkBehaviourID = reader.ReadUInt32();

        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(contollerNetworkID);
        // Only the addressed local player acts. It waits until the prop's network object exists,
        // then reuses an existing arrow or creates one 1.8 units above the prop.
        if (playerController && playerController.IsLocal())
        {
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkBehaviourID, (x) =>
            {
                PointingArrow pointingArrow = x.GetComponentInChildren<PointingArrow>();
                if (!pointingArrow)
                {
                    pointingArrow = PointingArrow.AttachCreateInstance(x.gameObject.transform, 1.8f, true);
                }

                if (pointingArrow)
                {
                    pointingArrow.Show(playerController);
                }
            }));
        }
    }

    /// <summary>
    /// Runs on the local player's client. It increments the saved stat, e.g. 24 becomes 25 and
    /// unlocks the 25-barrel achievement, while 49 becomes 50 and also unlocks the 50-barrel
    /// achievement and pet reward. Because the checks use &gt;=, every later barrel calls those
    /// unlocks and the pet reward again.
    /// </summary>
    private void ClientToxicWasteBarrelEaten(HawkNetReader reader, HawkRPCInfo info)
    {
        uint contollerNetworkID = reader.ReadUInt32();

        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(contollerNetworkID);
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
            if (unlocker)
            {
                ushort toxicWasteBarrelsFed = unlocker.GetWobblyStat(WobblyPlayerStat.ToxicWasteBarrelsFed);
                toxicWasteBarrelsFed++; //Increment Stat

                if (toxicWasteBarrelsFed >= Stat_FeedMonster_25_Barrels)
                {
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.FEED_MONSTER_25_TOXIC_BARRELS, playerController);
                }
                if (toxicWasteBarrelsFed >= Stat_FeedMonster_50_Barrels)
                {
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.FEED_MONSTER_50_TOXIC_BARRELS, playerController);

                    StaticRewardData staticRewardData = PersistentContentManager.Instance.GetStaticRewardData();
                    if (staticRewardData)
                    {
                        //Reward Pet
                        IRewardLocal rewardLocal = staticRewardData.GetToxicWasteMonsterPetRewardData();
                        if (rewardLocal != null)
                        {
                            rewardLocal.RewardLocal(playerController);
                        }
                    }
                }

                // Stored after the checks, so the checks above use the new value.
                unlocker.SetWobblyStat(WobblyPlayerStat.ToxicWasteBarrelsFed, toxicWasteBarrelsFed); //Save Stat
            }
        }
    }

    private void ClientPuke(HawkNetReader reader, HawkRPCInfo info)
    {
        if (pukeParticle)
        {
            pukeParticle.Play();
        }
    }

    #endregion
}
