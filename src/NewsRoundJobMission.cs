/*
 * Runs a delivery job in which up to four players sit in cannons and fire objects into trigger
 * volumes, and each player earns money for every hit. On the server, StartJob seats each player in
 * a cannon and locks the cannons. OnCannonFired records each fired object, and OnTriggerEvent
 * scores a tracked object that enters a trigger which is still active. That hit raises the shared
 * money and delivery count and tells the clients through the RPCs registered in RegisterRPCs. When
 * the train reaches lastTrackNode, the job completes only if every trigger was hit; otherwise it
 * fails. As each player finishes, they are taken out of the cannon, moved to an exit spawn and
 * paid.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class NewsRoundJobMission : JobMission
{
    /// <summary>
    /// One cannon per player slot. StartJob hands them out from the last element backwards, so with
    /// two players, slots 3 and 2 are used.
    /// </summary>
    [SerializeField]
    private PlayerControlledCannon[] playerCannons = new PlayerControlledCannon[MaxPlayers];

    /// <summary>
    /// Indexed by a player's position in controllersOnJob, not by the cannon slot they sat in.
    /// </summary>
    [SerializeField]
    private Transform[] playerExitSpawns = new Transform[MaxPlayers];

    [SerializeField]
    private TrainTrackNode lastTrackNode;

    [SerializeField]
    private Transform triggerParent;

    [SerializeField]
    private Sprite triggerSprite;

    [SerializeField]
    private string paperDeliveredSound = "event:/UI/UI_PaperDelivered";

    /// <summary>
    /// GetJobInformationMessage returns this object as it is; nothing in this class writes to it.
    /// </summary>
    private NewsRoundJobInformation jobInformation = new NewsRoundJobInformation();
    /// <summary>
    /// Filled once in Awake from triggerParent's children. An element's index is what the
    /// trigger-hit RPC sends, so clients resolve it against their own list built the same way.
    /// </summary>
    private List<ColliderTriggerEvent> triggers = new List<ColliderTriggerEvent>();

    private const int MaxPlayers = 4;

    private byte RPC_CLIENT_TRIGGER_HIT;
    private byte RPC_CLIENT_UPDATE_STATS;
    private byte RPC_CLIENT_PAPER_DELIVERED;

    private const int MoneyPerDeliver = 2;

    /// <summary>
    /// Grows by MoneyPerDeliver on each delivery and is the money-bag amount each player receives
    /// when they finish; for example, 5 deliveries pay 10 each.
    /// </summary>
    private int currentMoneyPerPlayer;
    private int deilveredCount;

    /// <summary>
    /// Only objects launched by the cannons can score on a trigger. Each entry is removed when its
    /// network object is destroyed.
    /// </summary>
    private List<HawkNetworkBehaviour> firedObjects = new List<HawkNetworkBehaviour>();

    protected override void Awake()
    {
        base.Awake();

        SetMaxPlayers(MaxPlayers);

        if(lastTrackNode)
        {
            // The train reaching this node ends the run; the result is decided in
            // OnTrainFinishedTrack.
            lastTrackNode.onTrainPartReachedNode += OnTrainFinishedTrack;
        }    

        if(triggerParent)
        {
            // The parameterless GetComponentsInChildren skips inactive objects, so triggers that
            // are disabled when Awake runs are never counted or shown.
            foreach (ColliderTriggerEvent colliderTrigger in triggerParent.GetComponentsInChildren<ColliderTriggerEvent>())
            {
                colliderTrigger.onTriggerEnter.AddListener(OnTriggerEvent);
                triggers.Add(colliderTrigger);
            }
        }

        if(playerCannons != null)
        {
            foreach (PlayerControlledCannon playerCannon in playerCannons)
            {
                if(playerCannon)
                {
                    playerCannon.onCannonFired += OnCannonFired;
                }
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER_HIT = networkObject.RegisterRPC(ClientTriggerHit);
        RPC_CLIENT_UPDATE_STATS = networkObject.RegisterRPC(ClientUpdateStats);
        RPC_CLIENT_PAPER_DELIVERED = networkObject.RegisterRPC(ClientPaperDelivered);
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        if(playerCannons != null)
        {
            // Keeps both arrays at exactly MaxPlayers slots while editing, either padding them
            // with empty slots or cutting extra ones.
            System.Array.Resize(ref playerCannons, MaxPlayers);
        }

        if (playerExitSpawns != null)
        {
            System.Array.Resize(ref playerExitSpawns, MaxPlayers);
        }
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // A group that is too large fails the whole job before any player is seated.
        if (controllers.Count > MaxPlayers)
        {
            ServerJobFailed($"Something went wrong - There is more then {MaxPlayers} players");
            return;
        }

        if(playerCannons == null || (controllers.Count > playerCannons.Length))
        {
            ServerJobFailed("Something went wrong");
            return;
        }

        // With three players, controller 0 gets cannon 3, controller 1 gets cannon 2 and
        // controller 2 gets cannon 1.
        int playerCannonIndex = playerCannons.Length - 1;

        for (int i = 0; i < controllers.Count; i++)
        {
            PlayerController controller = controllers[i];
            PlayerControlledCannon playerCannon = playerCannons[playerCannonIndex--];

            // A null controller or an empty cannon slot is skipped without failing anyone.
            if(controller && playerCannon)
            {
                if(controller.GetPlayerCharacter())
                {
                    // If the character is lost mid-job, that player fails; the handler is removed
                    // again in ServerJobFinished and ServerJobFailed.
                    controller.onServerPlayerDestroyed += OnPlayerCharacterDestroyed;

                    PlayerControllerInteractor playerControllerInteractor = controller.GetPlayerControllerInteractor();
                    if(playerControllerInteractor)
                    {
                        // A player already inside another enter/exit action is asked to leave it
                        // before entering the cannon.
                        ActionEnterExitInteract actionEnterExitInteract = playerControllerInteractor.GetEnteredAction() as ActionEnterExitInteract;
                        if(actionEnterExitInteract)
                        {
                            actionEnterExitInteract.RequestExit(controller);
                        }
                    }

                    ActionEnterExitInteract actionEnterExitHaulInteract = playerCannon.GetActionInteract();
                    if(actionEnterExitHaulInteract && actionEnterExitHaulInteract.IsAvaliableToEnter(controller))
                    {
                        actionEnterExitHaulInteract.RequestEnter(controller);
                    }
                    else
                    {
                        // Only this player fails; the loop goes on seating the others.
                        ServerJobFailed(controller, "Cannot enter cannon");
                    }
                }
                else
                {
                    ServerJobFailed(controller, "No player character");
                }
            }
        }

        // Locks the enter/exit action of every cannon, including unused slots, once all the enter
        // requests have been made.
        SetCannonsLocked(true);
    }

    private void SetCannonsLocked(bool bLocked)
    {
        if (playerCannons == null)
            return;

        foreach (PlayerControlledCannon playerCannon in playerCannons)
        {
            if(playerCannon)
            {
                ActionEnterExitInteract actionEnterExitInteract = playerCannon.GetActionInteract();
                if(actionEnterExitInteract)
                {
                    actionEnterExitInteract.SetLocked(bLocked);
                }
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(controller, jobStartedTimeStep);

        foreach (ColliderTriggerEvent colliderTrigger in triggers)
        {
            if(colliderTrigger)
            {
                // The icon is added the first time any player starts and is reused after that.
                // HideAll keeps it hidden for everyone until Show is called for a player.
                MinimapIcon minimapIcon = colliderTrigger.gameObject.GetComponent<MinimapIcon>();

                if(!minimapIcon)
                {
                    minimapIcon = colliderTrigger.gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.HideAll();
                    minimapIcon.SetIcon(triggerSprite, MinimapCategory.ActiveJob);

                }

                if(minimapIcon)
                {
                    minimapIcon.Show(controller);
                }
            }
        }

        UpdateObjective(controller);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        foreach (ColliderTriggerEvent colliderTrigger in triggers)
        {
            if(colliderTrigger)
            {
                MinimapIcon minimapIcon = colliderTrigger.gameObject.GetComponent<MinimapIcon>();
                if (minimapIcon)
                {
                    minimapIcon.Hide(playerController);
                }
            }
        }

        // Refreshes this player's objective text as they leave the job.
        UpdateObjective(playerController);

        base.OnClientJobFinished(playerController);
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        if(playerController)
        {
            playerController.onServerPlayerDestroyed -= OnPlayerCharacterDestroyed;
        }

        // Exit, move and reward happen 0.5 seconds later, and base.ServerJobFinished runs only
        // inside that delay, after those steps.
        StartCoroutine(
            HawkNetworking.NetworkCoroutine.Wait(0.5f,
            delegate
            {
                PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
                if (playerControllerInteractor)
                {
                    ActionEnterExitInteract actionEnterExitInteract = playerControllerInteractor.GetEnteredAction() as ActionEnterExitInteract;
                    if(actionEnterExitInteract)
                    {
                        // Unlocks the action only around the exit request, then locks it again,
                        // which matches the state set by SetCannonsLocked.
                        actionEnterExitInteract.SetLocked(false);
                        actionEnterExitInteract.RequestExit(playerController);
                        actionEnterExitInteract.SetLocked(true);
                    }
                }

                // The exit spawn is picked by the player's order in the job. A player who is not
                // found, or whose index is past playerExitSpawns, is neither moved nor paid.
                int jobPlayerIndex = controllersOnJob.FindIndex(x => x == playerController);
                if (jobPlayerIndex >= 0 && jobPlayerIndex < playerExitSpawns.Length)
                {
                    Transform spawnTransform = playerExitSpawns[jobPlayerIndex];

                    PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                    if (playerCharacter && spawnTransform)
                    {
                        playerCharacter.SetPlayerPositionAndRotation(spawnTransform.position, spawnTransform.rotation);
                        // Pay is given only when both the character and the spawn exist. If there
                        // is no RewardManager instance, the ?. skips the reward.
                        UnitySingleton<RewardManager>.Instance?.ServerReward(playerController, RewardType.MoneyBag, currentMoneyPerPlayer);
                    }
                }

                base.ServerJobFinished(playerController);
            }));
    }

    private void UpdateObjective(PlayerController playerController)
    {
        if(objective)
        {
            // For example, 3 deliveries out of 10 triggers shows "Pay: $6" and then "Delivered 3 /
            // 10" on the next line.
            objective.SetJobObjective("Pay: $" + currentMoneyPerPlayer + $"\nDelivered {deilveredCount} / {triggers.Count}", playerController);
        }
    }

    public override void ServerJobFailed(PlayerController playerController, string failedMessage)
    {
        base.ServerJobFailed(playerController, failedMessage);

        playerController.onServerPlayerDestroyed -= OnPlayerCharacterDestroyed;
    }

    private void OnPlayerCharacterDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        ServerJobFailed(playerController, "No player character");
    }

    private void OnTrainFinishedTrack(PlayerTrain playerTrain, TrainPart trainPart)
    {
        // Needs an exact match with the number of collected triggers, so hitting 9 of 10 when the
        // train arrives fails the job.
        if(deilveredCount == triggers.Count)
        {
            ServerJobCompleted();
            return;
        }

        ServerJobFailed("Failed");
    }

    private void OnServerPaperDelivered()
    {
        currentMoneyPerPlayer += MoneyPerDeliver;
        deilveredCount++;

        ServerUpdateObjective();

        // The sound RPC goes only to the owners of the players on the job.
        IterateControllersOnJob(x =>
        {
            networkObject.SendRPC(RPC_CLIENT_PAPER_DELIVERED, x.networkObject.GetOwner());
        });
    }

    private void ServerUpdateObjective()
    {
        IterateControllersOnJob(x =>
        {
            // Sends the target player's network ID along with money and count cast to short. The
            // receiving client stores the values and redraws that player's objective.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_STATS, x.networkObject.GetOwner(), x.networkObject.GetNetworkID(), (short)currentMoneyPerPlayer, (short)deilveredCount);
        });
    }

    private void OnTriggerEvent(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        // The object must be a tracked cannon shot and the trigger must still be active. Stray
        // objects are ignored, and a trigger scores once because it is deactivated below.
        if (hawkNetworkBehaviour && firedObjects.Contains(hawkNetworkBehaviour) && colliderTriggerEvent.gameObject.activeInHierarchy)
        {
            // The position in triggers is the value clients use to find the same trigger.
            int index = triggers.FindIndex(x => x == colliderTriggerEvent);

            if (index >= 0)
            {
                ColliderTriggerEvent trigger = triggers[index];

                if(trigger)
                {
                    trigger.gameObject.SetActive(false);
                }      

                if(hawkNetworkBehaviour.networkObject != null)
                {
                    DynamicObject dynamicObject = hawkNetworkBehaviour as DynamicObject;
                    if(dynamicObject)
                    {
                        // The projectile is destroyed once it scores; its onDestroy callback then
                        // removes it from firedObjects.
                        dynamicObject.DestroyGameObject();
                    }
                }       

                // The trigger-hit RPC is sent before OnServerPaperDelivered sends the stats and
                // sound RPCs.
                IterateControllersOnJob(x =>
                {
                    networkObject.SendRPC(RPC_CLIENT_TRIGGER_HIT, x.networkObject.GetOwner(), (short)index);
                });

                OnServerPaperDelivered();
            }
        }
    }

    private void OnCannonFired(HawkNetworkBehaviour networkBehaviour)
    {
        firedObjects.Add(networkBehaviour);
        // The destroy callback keeps firedObjects free of destroyed projectiles.
        networkBehaviour.networkObject.onDestroy.AddCallback(OnFiredObjectDestroyed);
    }

    private void OnFiredObjectDestroyed(HawkNetworkObject networkObject)
    {
        HawkNetworkBehaviour networkBehaviour = networkObject.GetNetworkBehaviour();
        firedObjects.Remove(networkBehaviour);
    }

    private void ClientTriggerHit(HawkNetReader reader, HawkRPCInfo info)
    {
        // Read as a short, to match how OnTriggerEvent writes it.
        int triggerIndex = reader.ReadInt16();

        if(triggerIndex >= 0)
        {
            ColliderTriggerEvent trigger = triggers[triggerIndex];
            if (trigger)
            {
                trigger.gameObject.SetActive(false);
            }
        }
    }

    private void ClientUpdateStats(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // The host already holds these values, so it skips the two reads and only redraws the
        // text.
        if (!networkObject.IsServer())
        {
            currentMoneyPerPlayer = reader.ReadInt16();
            deilveredCount = reader.ReadInt16();
        }

        if(playerController)
        {
            UpdateObjective(playerController);
        }
    }

    private void ClientPaperDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        // The sound is played at the world origin, not at the trigger that was hit.
        RuntimeManager.PlayOneShot(paperDeliveredSound, Vector3.zero);
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.cyan;

        if(playerExitSpawns != null)
        {
            foreach(Transform spawnTransform in playerExitSpawns)
            {
                // Draws a unit cube lifted half a unit, so it sits on the exit spawn point.
                if (spawnTransform)
                    Gizmos.DrawWireCube(spawnTransform.position + Vector3.up * 0.5f, Vector3.one);
            }
        }
    }    
}
