/*
 * Runs a networked delivery job in which the server keeps a queue of up to three random science
 * packages, replicates every queue change to all peers by RPC and shows the queue on whiteboards
 * located by GUID. An object arriving through the pipe delivery counts only if its container holds
 * the package at the head of the queue. A match raises the delivered count, dequeues the package
 * and completes the job once the win threshold is reached. Every delivery sets the pipe lights
 * green or red and sends a sound RPC to each player on the job. A client that starts late asks the
 * server for the whole queue. The reward scales with the delivered count.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ScienceMachineJobMission : JobMission
{
    /// <summary>
    /// Upper bound on pending packages; SystemCoroutine adds only while the queue holds fewer than
    /// this, so at most three are ever waiting.
    /// </summary>
    private const int MaxSets = 3;

    /// <summary>
    /// Money paid per delivered formula in the finish reward; with 10 and three deliveries the
    /// reward is 30.
    /// </summary>
    [SerializeField]
    private int moneyPerDelivered = 10;

    /// <summary>
    /// Delivered count that completes the job in OnDelivery and also makes the timer report
    /// success.
    /// </summary>
    [SerializeField]
    private int deliveredWinState = 5;

    /// <summary>
    /// RPC ids are filled by RegisterRPCs, and every send in this class depends on them.
    /// </summary>
    private byte RPC_CLIENT_CLEAR_QUEUE;
    private byte RPC_CLIENT_ENQUEUE_QUEUE;
    private byte RPC_CLIENT_DEQUEUE_QUEUE;
    private byte RPC_CLIENT_SET_QUEUE;
    private byte RPC_SERVER_REQUEST_SCIENCE_PACKAGES;
    private byte RPC_CLIENT_PLAY_SUCCESSUL_DELIVERY;
    private byte RPC_CLIENT_PLAY_FAILED_DELIVERY;

    [EventRef, SerializeField]
    private string successfulDeliverySound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_CorrectFormula";

    [EventRef, SerializeField]
    private string failedDeliverySound = "event:/Objects/MountainBase/ScienceMachine/Objects_ScienceMachine_IncorrectFormula";

    /// <summary>
    /// Whiteboards assigned under whiteboardGUID; each one is given the same whiteboardQueue
    /// instance and is told to refresh whenever the queue changes.
    /// </summary>
    private List<MountainBaseScienceMachineWhiteboard> whiteboards = new List<MountainBaseScienceMachineWhiteboard>();
    /// <summary>
    /// Pending packages in order; only data[0] can be satisfied by a delivery. The list changes
    /// only inside the Client* RPC handlers, because the server's Enqueue, Dequeue and Clear merely
    /// send RPCs.
    /// </summary>
    private ScienceWhiteboardQueue whiteboardQueue = new ScienceWhiteboardQueue();
    /// <summary>
    /// Job progress sent to players through GetJobInformationMessage; deliveredCount drives the
    /// objective text, the win check and the reward.
    /// </summary>
    private ScienceMachineJobInformation jobInformation = new ScienceMachineJobInformation();
    /// <summary>
    /// Cached yield instruction so the generation loop does not allocate a new wait on each pass.
    /// </summary>
    private WaitForSeconds waitOneSecond = new WaitForSeconds(1f);

    [SerializeField]
    private string whiteboardGUIDStr;

    [SerializeField]
    private string pipeDeliveryGUIDStr;

    /// <summary>
    /// Parsed in Awake; if a string does not parse, TryParse leaves the field as Guid.Empty.
    /// </summary>
    private Guid whiteboardGUID;
    private Guid pipeDeliveryGUID;

    /// <summary>
    /// Only one pipe delivery is used; OnPipeDeliveryAssigned ignores others while this is set.
    /// </summary>
    private MountainBasePipeDelivery pipeDelivery;

    /// <summary>
    /// Handle kept from StartJob so that ServerJobFinished can stop package generation.
    /// </summary>
    private Coroutine systemCoroutine;

    protected override void Awake()
    {
        base.Awake();

        Guid.TryParse(whiteboardGUIDStr, out whiteboardGUID);
        Guid.TryParse(pipeDeliveryGUIDStr, out pipeDeliveryGUID);

        JobMissionTimer jobMissionTimer = GetComponent<JobMissionTimer>();
        if (jobMissionTimer)
        {
            // Lets the timer ask, when it expires, whether the job counts as a success.
            jobMissionTimer.onTimerFinishedShouldJobSuccess += OnTimerFinishedShouldJobSuccess;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // Whiteboards registered before this enable are attached here; any assigned later
            // arrive through the callback added below.
            List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(whiteboardGUID);
            if (guidComponents != null)
            {
                for (int i = 0; i < guidComponents.Count; i++)
                {
                    OnWhiteboardAssigned(guidComponents[i]);
                }
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(whiteboardGUID, OnWhiteboardAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(whiteboardGUID, OnWhiteboardUnassigned);

            // Only the first registered pipe delivery is taken, matching the single-pipe rule in
            // OnPipeDeliveryAssigned.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(pipeDeliveryGUID);
            if (guidComponent)
            {
                OnPipeDeliveryAssigned(guidComponent);
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(pipeDeliveryGUID, OnPipeDeliveryAssigned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(whiteboardGUID, OnWhiteboardAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(whiteboardGUID, OnWhiteboardUnassigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(pipeDeliveryGUID, OnPipeDeliveryAssigned);
        }

        if (pipeDelivery)
        {
            // Unsubscribing here stops a disabled mission from receiving delivery events. The
            // pipeDelivery reference is cleared, so re-enabling resubscribes through
            // OnPipeDeliveryAssigned.
            pipeDelivery.onDelivery -= OnDelivery;
            pipeDelivery = null;
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_QUEUE = networkObject.RegisterRPC(ClientSetSciencePackage);
        RPC_CLIENT_CLEAR_QUEUE = networkObject.RegisterRPC(ClientClearQueue);
        RPC_CLIENT_ENQUEUE_QUEUE = networkObject.RegisterRPC(ClientEnqueueQueue);
        RPC_CLIENT_DEQUEUE_QUEUE = networkObject.RegisterRPC(ClientDequeueQueue);
        RPC_SERVER_REQUEST_SCIENCE_PACKAGES = networkObject.RegisterRPC(ServerRequestSciencePackages);
        RPC_CLIENT_PLAY_SUCCESSUL_DELIVERY = networkObject.RegisterRPC(ClientPlaySuccessfulDelivery);
        RPC_CLIENT_PLAY_FAILED_DELIVERY = networkObject.RegisterRPC(ClientPlayFailedDelivery);
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // A client fetches the current queue once, so packages queued before it started still
        // appear; the server replies to that sender alone.
        if (!networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_SCIENCE_PACKAGES, RPCRecievers.Server);
        }
    }

    private void OnScienceChanged()
    {
        // Each whiteboard is handed the shared queue again after every change so that it reflects
        // the new contents.
        for (int i = 0; i < whiteboards.Count; i++)
        {
            whiteboards[i]?.SetScience(whiteboardQueue);
        }
    }

    /// <summary>
    /// Handles every object that arrives at the pipe. An object without a small container, an empty
    /// queue or a package that differs from the head all count as failures.
    /// </summary>
    private void OnDelivery(DynamicObject dynamicObject)
    {
        bool bSuccessful = false;
        MountainBaseScienceSmallContainer smallContainer = dynamicObject.GetComponent<MountainBaseScienceSmallContainer>();
        if (smallContainer)
        {
            SciencePackage sciencePackage = smallContainer.GetSciencePackage();
            // Example: with the queue [A, B, C], delivering B fails because only data[0] is
            // compared, and B stays queued.
            if (whiteboardQueue.data.Count > 0 && whiteboardQueue.data[0] == sciencePackage)
            {
                // The count is raised and sent before the win check, so the delivery that takes it
                // from 4 to 5 (with a threshold of 5) both shows 5 and completes the job.
                jobInformation.deliveredCount++;
                ServerSendJobInformation();
                // The local head is removed only when ClientDequeueQueue runs, and it removes the
                // first element equal to this package.
                Dequeue(sciencePackage);

                bSuccessful = true;

                if (jobInformation.deliveredCount >= deliveredWinState)
                {
                    ServerJobCompleted();
                }
      
            }
        }

        if (pipeDelivery)
        {
            // Lights are looked up among the pipe's children on each delivery, and all of them get
            // the same colour with the same 1f argument.
            IMountainBaseScienceMachinePipeLight[] lights = pipeDelivery.GetComponentsInChildren<IMountainBaseScienceMachinePipeLight>();
            if (bSuccessful)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].ServerSetLight(ScienceMachinePipeLight.Green, 1f);
                }
            }
            else
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i].ServerSetLight(ScienceMachinePipeLight.Red, 1f);
                }
            }
        }

        IterateControllersOnJob((PlayerController x) =>
        {
            // The sound RPC goes to the owner of each player on the job, not to every peer.
            networkObject.SendRPC(bSuccessful ? RPC_CLIENT_PLAY_SUCCESSUL_DELIVERY : RPC_CLIENT_PLAY_FAILED_DELIVERY, x.networkObject.GetOwner());
        });     
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);
        // Package generation starts with the job and runs until ServerJobFinished stops it.
        systemCoroutine = StartCoroutine(SystemCoroutine());
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);
        if (objective)
        {
            // Example: three of five deliveries shows "Formulas delivered:" followed by "3 / 5" on
            // the next line.
            objective.SetJobObjective("Formulas delivered: \n" + jobInformation.deliveredCount.ToString() + " / " + deliveredWinState.ToString(), playerController, true);
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);
        // Partial progress still pays; three deliveries at 10 each gives a money bag worth 30.
        UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.deliveredCount * moneyPerDelivered);
    }

    private bool OnTimerFinishedShouldJobSuccess(PlayerController playerController)
    {
        return jobInformation.deliveredCount >= deliveredWinState;
    }

    private IEnumerator SystemCoroutine()
    {
        while (true)
        {
            // Waiting one frame per pass keeps the loop from spinning while the queue is full.
            yield return null;
            if (whiteboardQueue.data.Count < MaxSets)
            {
                // The queue is refilled one package per second, so an empty queue is full again
                // after about three seconds.
                yield return waitOneSecond;
                 
                SciencePackage sciencePackage = new SciencePackage();
                // The integer Random.Range excludes its upper bound, so each ingredient is an
                // index from 0 to the enum's value count minus one.
                sciencePackage.scienceLiquid = (ScienceLiquid)UnityEngine.Random.Range(0, Enum.GetValues(typeof(ScienceLiquid)).Length);
                sciencePackage.scienceOre = (ScienceOre)UnityEngine.Random.Range(0, Enum.GetValues(typeof(ScienceOre)).Length);
                sciencePackage.scienceVegitable = (ScienceVegitable)UnityEngine.Random.Range(0, Enum.GetValues(typeof(ScienceVegitable)).Length);
                Enqueue(sciencePackage);
            }
        }
    }

    private void Enqueue(SciencePackage package)
    {
        // Enqueue, Dequeue and Clear do nothing when not on the server or before the network
        // object exists; they only broadcast, leaving the list to the RPC handler.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_ENQUEUE_QUEUE, RPCRecievers.All, package.SerializeNonAlloc());
    }

    private void Dequeue(SciencePackage package)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_DEQUEUE_QUEUE, RPCRecievers.All, package.SerializeNonAlloc());
    }

    private void Clear()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_CLEAR_QUEUE, RPCRecievers.All);
    }

    private void OnWhiteboardAssigned(GUIDComponent component)
    {
        // Components under the GUID that lack a whiteboard are ignored.
        MountainBaseScienceMachineWhiteboard scienceMachineWhiteboard = component.GetComponent<MountainBaseScienceMachineWhiteboard>();
        if (scienceMachineWhiteboard)
        {
            scienceMachineWhiteboard.SetScience(whiteboardQueue);
            whiteboards.Add(scienceMachineWhiteboard);
        }
    }

    private void OnWhiteboardUnassigned(GUIDComponent component)
    {
        MountainBaseScienceMachineWhiteboard whiteboard = component.GetComponent<MountainBaseScienceMachineWhiteboard>();
        if (whiteboard)
        {
            whiteboards.Remove(whiteboard);
        }
    }

    private void OnPipeDeliveryAssigned(GUIDComponent component)
    {
        if (pipeDelivery)
        {
            return;
        }

        pipeDelivery = component.GetComponent<MountainBasePipeDelivery>();
        if (pipeDelivery)
        {
            pipeDelivery.onDelivery += OnDelivery;
        }
    }

    protected override void ServerJobFinished()
    {
        base.ServerJobFinished();
        // Ending the job stops generation and empties the queue on every peer.
        if (systemCoroutine != null)
        {
            StopCoroutine(systemCoroutine);
        }
        Clear();
    }

    private void ClientDequeueQueue(HawkNetReader reader, HawkRPCInfo info)
    {
       whiteboardQueue.data.Remove(reader.ReadSubHawkMessage<SciencePackage>());
       OnScienceChanged();
    }

    private void ClientSetSciencePackage(HawkNetReader reader, HawkRPCInfo info)
    {
        // Deserializes onto the existing queue instance, so whiteboards that hold its reference
        // see the replaced contents.
        HawkNetworking.SerializerDeserializerExtensions.Deserialize(whiteboardQueue, reader.ReadBytesAndSize());
        OnScienceChanged();
    }

    private void ClientEnqueueQueue(HawkNetReader reader, HawkRPCInfo info)
    {
        whiteboardQueue.data.Add(reader.ReadSubHawkMessage<SciencePackage>());
        OnScienceChanged();
    }

    private void ClientClearQueue(HawkNetReader reader, HawkRPCInfo info)
    {
        whiteboardQueue.data.Clear();
        OnScienceChanged();
    }

    private void ClientPlaySuccessfulDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(successfulDeliverySound))
        {
            RuntimeManager.PlayOneShot(successfulDeliverySound);
        }
    }

    private void ClientPlayFailedDelivery(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(failedDeliverySound))
        {
            RuntimeManager.PlayOneShot(failedDeliverySound);
        }  
    }

    private void ServerRequestSciencePackages(HawkNetReader reader, HawkRPCInfo info)
    {
        // The full queue is sent only to the client that asked.
        networkObject.SendRPC(RPC_CLIENT_SET_QUEUE, info.sender, whiteboardQueue.SerializeNonAlloc());
    }

    public override HawkNetworking.IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }
}
