/*
 * Runs a fishing job. The server counts fish caught inside a circular area, then waits for those
 * fish to be cashed in before it pays out. When a player on the job enters an action whose object
 * has a FishingRod in its parent chain, the mission subscribes to that rod's catch event. Each
 * accepted fish has its money moved from its MoneyBag into a server-side map, and its network ID
 * is appended to the synced job information. Once the target count is reached the fishing phase
 * closes. Each fish's destruction then shrinks the list until the job completes or fails on the
 * number sold. Clients rebuild the objective text, minimap icons and pointing arrows from each job
 * information message.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;

public class FishingJobMission : JobMission
{
    /// <summary>
    /// RPC id assigned in RegisterRPCs. OnFishCashedIn sends it to the owner of each player on the
    /// job, and the client handler only plays the deliver sound.
    /// </summary>
    private byte RPC_CLIENT_DELIVERED_FISH;

    [SerializeField]
    private int fishToCatchCount = 5;

    [SerializeField]
    private float fishAreaRadius = 50f;

    [SerializeField]
    private MinimapIcon fishAreaMinimapIcon;

    [SerializeField]
    private MinimapIcon fishMinimapIcon;

    [SerializeField]
    private Sprite fishMinimapSprite;

    /// <summary>
    /// Flat amount added to the summed fish values in the final reward. It is paid only when
    /// serverTotalSoldFish is above zero.
    /// </summary>
    [SerializeField]
    private int baseMoney = 20;

    [EventRef]
    [SerializeField]
    private string deliverSound = "event:/UI/UI_DeliverFish";

    /// <summary>
    /// Synced state returned by GetJobInformationMessage: caught fish network IDs, the fishing-done
    /// flag and the sold count.
    /// </summary>
    private FishingJobInformation jobInformation = new FishingJobInformation();

    /// <summary>
    /// Server only. Maps a fish's network ID to the money taken off its MoneyBag when it was
    /// accepted, so that value is credited when the fish is cashed in.
    /// </summary>
    private Dictionary<uint, int> serverCaughtFishesCost = new Dictionary<uint, int>();

    [SerializeField]
    private Transform fishHutAreaTransform;

    [SerializeField]
    private Sprite worldIconFishAreaSprite;

    /// <summary>
    /// Sum of the stored values of cashed-in fish. For example, fish worth 8 and 12 with baseMoney
    /// 20 give a reward of 20 + 20 = 40.
    /// </summary>
    private int serverTotalSoldFish;

    protected override void Awake()
    {
        base.Awake();
        if (fishAreaMinimapIcon)
        {
            fishAreaMinimapIcon.SetIconScaleToRadius(fishAreaRadius);
            // The area icon starts hidden for everyone and is shown per player when that player's
            // job starts or job information arrives.
            fishAreaMinimapIcon.HideAll();
        }
        if (fishMinimapIcon)
        {
            // The per-fish icon is scaled to 35% of the area radius, with a floor of 1. A radius
            // of 50 gives 17.5, and a radius of 2 gives 1.
            fishMinimapIcon.SetIconScaleToRadius(Mathf.Max(1f, fishAreaRadius * 0.35f));
            fishMinimapIcon.HideAll();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        // The returned id must be stored before any SendRPC uses it.
        RPC_CLIENT_DELIVERED_FISH = networkObject.RegisterRPC(ClientDeliveredFish);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // FindNetworkBehaviour below goes through the manager's default instance, so teardown
        // without a manager skips the fish cleanup.
        if (!HawkNetworkManager.InstanceExists)
        {
            return;
        }
        for (int i = 0; i < jobInformation.caughtFishes.Count; i++)
        {
            HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(jobInformation.caughtFishes[i]);
            if (!hawkNetworkBehaviour)
            {
                continue;
            }
            FishingFish fishingFish = hawkNetworkBehaviour.GetComponent<FishingFish>();
            if (fishingFish)
            {
                // Removes the cost entry and the cash-in and destroy callbacks, so a later
                // destruction of the fish does not call back into this destroyed mission.
                UnhookFishCallbacks(fishingFish);
            }
            if (hawkNetworkBehaviour.networkObject.IsServer())
            {
                // Only the server destroys the tracked fish, after a 0.1 second delay.
                hawkNetworkBehaviour.networkObject.Destroy(0.1f);
            }
        }
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);
        if (!playerController)
        {
            return;
        }
        PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
        if (playerControllerInteractor)
        {
            // Every action the player enters or leaves passes through these handlers, which act
            // only on actions belonging to a FishingRod.
            playerControllerInteractor.onEnteredAction += OnServerEnteredAction;
            playerControllerInteractor.onExitedAction += OnServerExitedAction;
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);
        if (!playerController)
        {
            return;
        }
        PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
        if (playerControllerInteractor)
        {
            playerControllerInteractor.onEnteredAction -= OnServerEnteredAction;
            playerControllerInteractor.onExitedAction -= OnServerExitedAction;
            // If the player is still in an action, running the exit handler unsubscribes from that
            // rod's catch event, so catches after the job stop reaching this mission.
            if (playerControllerInteractor.HasEnteredAction())
            {
                OnServerExitedAction(playerController, playerControllerInteractor.GetEnteredAction());
            }
        }
        if (serverTotalSoldFish > 0)
        {
            // For example, baseMoney 20 plus 30 from sold fish gives a MoneyBag of 50. If no fish
            // was sold, nothing is paid.
            int reward = baseMoney + serverTotalSoldFish;
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, reward);
        }
    }

    private void OnServerEnteredAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
    {
        // The rod is searched from the action's object upward, so actions on a rod's child objects
        // also count.
        FishingRod fishingRod = actionEnterExit.GetGameObject().GetComponentInParent<FishingRod>();
        if (fishingRod)
        {
            fishingRod.onServerFishCaught += OnServerFishCaught;
        }
    }

    private void OnServerExitedAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
    {
        FishingRod fishingRod = actionEnterExit.GetGameObject().GetComponentInParent<FishingRod>();
        if (fishingRod)
        {
            fishingRod.onServerFishCaught -= OnServerFishCaught;
        }
    }

    private void OnServerFishCaught(PlayerController playerController, FishingFish fishingFish)
    {
        // Catches after the target is reached are ignored. A fish is recorded only if
        // HookFishCallbacks accepted it, and the update step may then close the fishing phase.
        if (!jobInformation.bFishingDone)
        {
            HawkNetworkBehaviour fishBehaviour = fishingFish.GetComponent<HawkNetworkBehaviour>();
            if (fishBehaviour && HookFishCallbacks(fishingFish))
            {
                jobInformation.caughtFishes.Add(fishBehaviour.networkObject.GetNetworkID());
                ServerUpdateJobInformation_Pre();
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);
        if (fishAreaMinimapIcon)
        {
            fishAreaMinimapIcon.Show(playerController);
        }
        if (fishMinimapIcon)
        {
            fishMinimapIcon.Show(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        if (fishAreaMinimapIcon)
        {
            fishAreaMinimapIcon.Hide(playerController);
        }
        if (fishMinimapIcon)
        {
            fishMinimapIcon.Hide(playerController);
        }
        // Also hides the markers on fish still in the list and the hut icon, so nothing from the
        // job stays visible for this player.
        ShowFishOnMinimap(playerController, false);
        ShowFishAreaWorldIcon(playerController, false);
    }

    /// <summary>
    /// Registered on each accepted fish's onDestroy. This is the only place fish leave
    /// caughtFishes, so cashing a fish in counts it as sold but the fish remains in the list until
    /// it is destroyed.
    /// </summary>
    private void OnFishDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        if (networkObject.IsServer())
        {
            uint networkID = networkBehaviour.networkObject.GetNetworkID();
            jobInformation.caughtFishes.Remove(networkID);
            serverCaughtFishesCost.Remove(networkID);
            ServerUpdateJobInformation_Pre();
            // Finishes only after fishing is done and every accepted fish is gone. With a target
            // of 5, five caught, three cashed in and two destroyed in other ways, fishSoldCount is
            // 3 and the job fails.
            if (jobInformation.bFishingDone && jobInformation.caughtFishes.Count == 0)
            {
                if (jobInformation.fishSoldCount >= fishToCatchCount)
                {
                    ServerJobCompleted();
                }
                else
                {
                    ServerJobFailed("You didn't deliver enough fish");
                }
            }
        }
    }

    private void ServerUpdateJobInformation_Pre()
    {
        // The flag is only ever set here. Removing fish after delivery does not reopen fishing,
        // even though the count then drops below the target.
        if (jobInformation.caughtFishes.Count >= fishToCatchCount)
        {
            jobInformation.bFishingDone = true;
        }
        // Sends on every call, so clients get the new count whether or not the phase changed.
        ServerSendJobInformation();
    }

    /// <summary>
    /// Accepts a fish only if it has a MoneyBag and network behaviour, lies within fishAreaRadius
    /// of the area centre, holds money above zero and carries the Fish money flag. Otherwise it
    /// returns false and changes nothing.
    /// </summary>
    private bool HookFishCallbacks(FishingFish fishingFish)
    {
        HawkNetworkBehaviour fishBehaviour = fishingFish.GetComponent<HawkNetworkBehaviour>();
        MoneyBag moneyBag = fishingFish.GetComponent<MoneyBag>();
        if (moneyBag && fishBehaviour && fishAreaMinimapIcon && Vector3.Distance(fishBehaviour.transform.position, fishAreaMinimapIcon.transform.position) <= fishAreaRadius)
        {
            int money = moneyBag.GetMoney();
            // A fish already accepted has had its money set to 0, so catching it again fails here
            // before the Add below could meet a duplicate key.
            if (money > 0 && (moneyBag.GetMoneyType() & MoneyType.Fish) != 0)
            {
                serverCaughtFishesCost.Add(fishBehaviour.networkObject.GetNetworkID(), money);
                // The value now lives only in serverCaughtFishesCost. Cashing in the bag pays
                // through this mission, not through the bag's own amount.
                moneyBag.SetMoney(0);
                moneyBag.onMoneyBagCashedIn += OnFishCashedIn;
                fishBehaviour.onDestroy.AddCallback(OnFishDestroyed);
                return true;
            }
        }
        return false;
    }

    private void UnhookFishCallbacks(FishingFish fishingFish)
    {
        HawkNetworkBehaviour fishBehaviour = fishingFish.GetComponent<HawkNetworkBehaviour>();
        MoneyBag moneyBag = fishingFish.GetComponent<MoneyBag>();
        if (moneyBag && fishBehaviour)
        {
            // The fish's money is not restored, so an unhooked fish stays worth zero.
            serverCaughtFishesCost.Remove(fishBehaviour.networkObject.GetNetworkID());
            moneyBag.onMoneyBagCashedIn -= OnFishCashedIn;
            fishBehaviour.onDestroy.RemoveCallback(OnFishDestroyed);
        }
    }

    private void OnFishCashedIn(PlayerController playerController, MoneyBag moneyBag)
    {
        if (networkObject.IsServer())
        {
            // Counts every cash-in reported by a hooked bag. The value is added only while the
            // cost entry still exists.
            jobInformation.fishSoldCount++;
            HawkNetworkBehaviour fishBehaviour = moneyBag.GetComponent<HawkNetworkBehaviour>();
            if (fishBehaviour && serverCaughtFishesCost.TryGetValue(fishBehaviour.networkObject.GetNetworkID(), out var fishValue))
            {
                serverTotalSoldFish += fishValue;
            }
            IterateControllersOnJob(delegate (PlayerController x)
            {
                // Sent to the owner of each player on the job so that only they hear the deliver
                // sound.
                networkObject.SendRPC(RPC_CLIENT_DELIVERED_FISH, x.networkObject.GetOwner());
            });
            ServerSendJobInformation();
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);
        if (objective)
        {
            if (!jobInformation.bFishingDone)
            {
                // For example, with a target of 5 and two fish caught, the objective reads "Catch
                // 3 fish in the fishing area".
                int fishLeftToCatch = fishToCatchCount - jobInformation.caughtFishes.Count;
                objective.SetJobObjective("Catch " + fishLeftToCatch + " fish in the fishing area", playerController);
                if (fishAreaMinimapIcon)
                {
                    fishAreaMinimapIcon.Show(playerController);
                }
                if (fishMinimapIcon)
                {
                    fishMinimapIcon.Show(playerController);
                }
            }
            else
            {
                // In the delivery phase the count is the fish still alive in the list, which drops
                // as each one is destroyed.
                int fishToDeliver = jobInformation.caughtFishes.Count;
                objective.SetJobObjective("Deliver " + fishToDeliver + " fish to the fish pen", playerController);
                ShowFishAreaWorldIcon(playerController, true);
                if (fishAreaMinimapIcon)
                {
                    fishAreaMinimapIcon.Hide(playerController);
                }
                if (fishMinimapIcon)
                {
                    fishMinimapIcon.Hide(playerController);
                }
            }
        }
        // Markers on caught fish are shown in both phases, including while fishing is still under
        // way.
        ShowFishOnMinimap(playerController, true);
    }

    private void ShowFishAreaWorldIcon(PlayerController playerController, bool bVisible)
    {
        if (!fishHutAreaTransform)
        {
            return;
        }
        // The icon is created lazily, and only when showing it. Hiding when no icon exists does
        // nothing.
        WorldIcon worldIcon = fishHutAreaTransform.GetComponent<WorldIcon>();
        if (!worldIcon && bVisible)
        {
            worldIcon = fishHutAreaTransform.gameObject.AddComponent<WorldIcon>();
            worldIcon.SetSprite(worldIconFishAreaSprite);
        }
        if (worldIcon)
        {
            if (bVisible)
            {
                worldIcon.Show(playerController);
            }
            else
            {
                worldIcon.Hide(playerController);
            }
        }
    }

    private void ShowFishOnMinimap(PlayerController playerController, bool bVisible)
    {
        for (int i = 0; i < jobInformation.caughtFishes.Count; i++)
        {
            // Each caught fish is resolved by network ID. IDs with no live behaviour are skipped,
            // and so are fish without a WorldDynamicObject or world transform.
            HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(jobInformation.caughtFishes[i]);
            if (!hawkNetworkBehaviour)
            {
                continue;
            }
            WorldDynamicObject worldDynamicObject = hawkNetworkBehaviour.GetComponent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                Transform worldTransform = worldDynamicObject.GetWorldTransform();
                if (!worldTransform)
                {
                    continue;
                }
                MinimapIcon minimapIcon = worldTransform.gameObject.GetComponent<MinimapIcon>();
                // A new icon is hidden for all players first, so only the player passed in sees
                // it.
                if (!minimapIcon && bVisible)
                {
                    minimapIcon = worldTransform.gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.SetIcon(fishMinimapSprite, MinimapCategory.ActiveJob);
                    minimapIcon.HideAll();
                }
                if (minimapIcon)
                {
                    if (bVisible)
                    {
                        minimapIcon.Show(playerController);
                    }
                    else
                    {
                        minimapIcon.Hide(playerController);
                    }
                }
                PointingArrow pointingArrow = worldTransform.GetComponentInChildren<PointingArrow>();
                // Unlike the minimap icon, an arrow is attached whenever it is missing, even when
                // hiding. It starts hidden for everyone.
                if (!pointingArrow)
                {
                    pointingArrow = PointingArrow.AttachCreateInstance(worldTransform, 1f, bUseFading: true);
                    pointingArrow.HideAll();
                }
                if (pointingArrow)
                {
                    if (bVisible)
                    {
                        pointingArrow.Show(playerController);
                    }
                    else
                    {
                        pointingArrow.Hide(playerController);
                    }
                }
            }
        }
    }

    private void ClientDeliveredFish(HawkNetReader reader, HawkRPCInfo info)
    {
        // Plays locally on the receiving client. An empty event path is skipped.
        if (!string.IsNullOrEmpty(deliverSound))
        {
            RuntimeManager.PlayOneShot(deliverSound);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        if (fishAreaMinimapIcon)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(fishAreaMinimapIcon.transform.position, fishAreaRadius);
        }
    }
}
