/*
 * Hands out job missions of type T from a shuffled queue of prefabs, and starts them on the server
 * for a group of nearby players. A player reaches a job by entering jobStartEvent's trigger or by
 * calling RequestJob. The server then sends the job info UI to that player's owner. The UI's
 * accept action calls ClientAcceptJob, and ServerClientAcceptJob either loads a locally queued
 * prefab by asset ID or takes the next one from jobQueue. The StartJob overloads chain from
 * picking a prefab, to gathering players within JobStartRadius, to dropping anyone already
 * employed and spawning the network instance. They report failure by passing null to onStarted.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
public abstract class JobDispensor<T> : JobDispensorBehaviour where T : JobMission
{
    // Range to gather players for start a job
    private const float JobStartRadius = 50.0f;

    /// <summary>
    /// RPC IDs returned by RegisterRPC in RegisterRPCs and later passed to SendRPC. They only hold
    /// valid values once RegisterRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_SHOW_JOB_INFO_UI;
    private byte RPC_SERVER_CLIENT_ACCEPT_JOB;
    private byte RPC_SERVER_REQUEST_JOB;

    [SerializeField]
    protected T[] jobMissionPrefabs;

    [SerializeField]
    protected PlayerTriggerEvent jobStartEvent;

    [SerializeField]
    private WobblyPlayerCharacterTrigger overrideStartTrigger;
    
    [SerializeField]
    private bool bOnlyAllowOneInstance = false;

    [SerializeField]
    private AssetReference jobUIPrefab;
    
    /// <summary>
    /// Server-side order of prefabs still to hand out. Index 0 is the next one, and ShuffleJob
    /// refills the list once it runs empty.
    /// </summary>
    private List<T> jobQueue = new List<T>();
    /// <summary>
    /// Prefabs this peer wants next, filled by AddLocalNextJob. ClientAcceptJob reads only the head
    /// and never removes it, so the head stays selected until RemoveLocalNextJob drops it.
    /// </summary>
    private List<T> localJobQueue = new List<T>();

    /// <summary>
    /// Handle used only for the bOnlyAllowOneInstance block. It is kept apart from other handles,
    /// such as a subclass passing itself, so each blocker is released on its own.
    /// </summary>
    private object oneInstanceLock = new object();

    protected override void Awake()
    {
        base.Awake();

        // The trigger is optional; without it a player can still reach the job UI through
        // RequestJob.
        if (jobStartEvent)
        {
            jobStartEvent.onPlayerEntered.AddListener(OnJobTriggerEnter);
            jobStartEvent.onPlayerExited.AddListener(OnJobTriggerExit);
        }

        ShuffleJob();
    }

    /// <summary>
    /// Rebuilds jobQueue from the full prefab list, swapping a random element into slot 0 once per
    /// element. When previousJob is given it is moved to the end, so the job just handed out is not
    /// first again after a refill. Example: prefabs A, B, C with previousJob A; a shuffle of [A, C,
    /// B] becomes [C, B, A].
    /// </summary>
    private void ShuffleJob(T previousJob = null)
    {
        jobQueue.Clear();

        // Copy all prefab job missions
        jobQueue.AddRange(jobMissionPrefabs);

        // Shuffle
        for (int i = 0; i < jobQueue.Count; i++)
        {
            int randomIndex = UnityEngine.Random.Range(0, jobQueue.Count);
            
            T tmp = jobQueue[randomIndex];

            jobQueue[randomIndex] = jobQueue[0];
            jobQueue[0] = tmp;
        }

        if(previousJob)
        {
            jobQueue.Remove(previousJob);
            jobQueue.Add(previousJob);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SHOW_JOB_INFO_UI = networkObject.RegisterRPC(ClientShowJobInfoUI);
        RPC_SERVER_CLIENT_ACCEPT_JOB = networkObject.RegisterRPC(ServerClientAcceptJob);
        RPC_SERVER_REQUEST_JOB = networkObject.RegisterRPC(ServerRequestJob);
    }

    /// <summary>
    /// On the server, spawns a network instance of the prefab and passes it to onComplete as T. On
    /// a client, with no prefab, or when the spawn yields nothing or a type other than T,
    /// onComplete gets null. The result arrives through the spawn callback, so it may not be ready
    /// when this method returns.
    /// </summary>
    private void CreateJobInstance(JobMission jobMissionPrefab, Action<JobMission> onComplete)
    {
        if (networkObject.IsServer() == false)
        {
            onComplete?.Invoke(null);
            return;
        }

        if (jobMissionPrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(jobMissionPrefab.gameObject, (jobNetworkBehaviour) =>
            {
                if (jobNetworkBehaviour != null)
                {
                    onComplete?.Invoke(jobNetworkBehaviour as T);
                }
                else
                {
                    onComplete?.Invoke(null);
                }
            });
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        // While a job runs, this handle blocks further dispensing until OnServerJobFinished
        // releases the same handle.
        if(bOnlyAllowOneInstance)
        {
            SetServerAllowedDispenseJob(oneInstanceLock, false);
        }
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        if (bOnlyAllowOneInstance)
        {
            SetServerAllowedDispenseJob(oneInstanceLock, true);
        }
    }

    public override void OnClientJobFinished(JobMission job, PlayerController playerController)
    {
        base.OnClientJobFinished(job, playerController);
    }

    public override void AddLocalNextJob(JobMission prefab)
    {
        // The type pattern drops prefabs that are not T, and Unity's truth test drops null or
        // destroyed objects.
        if (prefab is T t && t)
        {
            localJobQueue.Add(t);
        }
    }

    public override void RemoveLocalNextJob(JobMission prefab)
    {
        if (prefab is T t && t)
        {
            localJobQueue.Remove(t);
        }
    }

    // --------------------------------------------------
    // Job start
    // --------------------------------------------------
    public override void StartJob(PlayerController playerController, Action<JobMission> onStarted)
    {
        // Entry point that picks the prefab itself. Only the server may start jobs, and only while
        // no handle blocks dispensing.
        if (playerController == null || networkObject.IsServer() == false || IsServerAllowedDispenseJob() == false)
        {
            onStarted?.Invoke(null);
            return;
        }

        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if (playerControllerEmployment && playerControllerEmployment.IsAlreadyOnAJob() == false && playerController.GetPlayerTransform())
        {
            // Pops the queue, so the chosen prefab is used up here, before the player group is
            // gathered.
            T jobMission = GetNextAvaliableJobPrefab();
            if (jobMission)
            {
                StartJob(jobMission, onStarted, playerController);
                return;
            }
        }

        onStarted?.Invoke(null);
    }

    /// <summary>
    /// Builds the player group around startController. The starter always comes first, then every
    /// other player within JobStartRadius. Candidates come from overrideStartTrigger's overlap list
    /// or, without it, from all player characters in the game. Example: players 30 and 60 units
    /// from the starter give a group of the starter plus the first one.
    /// </summary>
    private void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, PlayerController startController)
    {
        PlayerControllerEmployment playerControllerEmployment = startController.GetPlayerControllerEmployment();
        if (playerControllerEmployment && playerControllerEmployment.IsAlreadyOnAJob() == false
            && startController.GetPlayerTransform() && jobMissionPrefab)
        {
            Transform controllerTransform = startController.GetPlayerTransform();

            // Gather all nearby players
            List<PlayerController> validPlayerList = new List<PlayerController>();
            validPlayerList.Add(startController);

            List<PlayerCharacter> nearbyPlayers = null;
            if(overrideStartTrigger)
            {
                nearbyPlayers = overrideStartTrigger.GetOverlappingPlayers();
            }
            else
            {
                nearbyPlayers = UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
            }

            if(nearbyPlayers != null)
            {
                for (int i = 0; i < nearbyPlayers.Count; i++)
                {
                    PlayerCharacter playerCharacter = nearbyPlayers[i];
                    if(playerCharacter)
                    {
                        PlayerController nearbyController = playerCharacter.GetPlayerController();
                        // The starter is already in the list; skipping them here keeps the group
                        // free of duplicates.
                        if(nearbyController != startController)
                        {
                            Transform nearbyPlayerTransform = nearbyController.GetPlayerTransform();
                            if(nearbyPlayerTransform)
                            {
                                if(Vector3.Distance(nearbyPlayerTransform.position, controllerTransform.position) <= JobStartRadius)
                                {
                                    validPlayerList.Add(nearbyController);
                                }
                            }
                        }
                    }
                }
            }

            StartJob(jobMissionPrefab, onStarted, validPlayerList.ToArray());
            return;
        }

        onStarted?.Invoke(null);
    }

    /// <summary>
    /// Final step of every start path. It keeps only players who have an employment component and
    /// are not already on a job, spawns the mission instance and hands it that filtered group. If
    /// nobody is left, or the spawn yields null, onStarted receives null.
    /// </summary>
    public override void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, params PlayerController[] players)
    {
        if (jobMissionPrefabs == null || players == null || players.Length == 0)
        {
            onStarted?.Invoke(null);
            return;
        }

        //Check for those who are already on a job
        List<PlayerController> playerControllers = new List<PlayerController>(players.Length);
        foreach (PlayerController playerController in players)
        {
            var controllerEmployment = playerController.GetPlayerControllerEmployment();
            if (controllerEmployment && controllerEmployment.IsAlreadyOnAJob() == false)
            {
                playerControllers.Add(playerController);
            }
        }

        if(playerControllers.Count > 0)
        {
            // Starts the job inside the spawn callback, because the instance only exists once
            // spawning completes.
            CreateJobInstance(jobMissionPrefab, (jobMissionInstance) =>
            {
                if(jobMissionInstance != null)
                    jobMissionInstance.StartJob(this, playerControllers);

                onStarted?.Invoke(jobMissionInstance);
            });
            return;
        }
        onStarted?.Invoke(null);
    }

    /// <summary>
    /// Client-side request for the job info UI, sent only for a locally controlled player. The
    /// server answers it in ServerRequestJob.
    /// </summary>
    public override void RequestJob(PlayerController playerController)
    {
        if (networkObject == null)
            return;

        if (playerController && playerController.IsLocal())
        {
            networkObject.SendRPC(RPC_SERVER_REQUEST_JOB, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
        }
    }

    // --------------------------------------------------
    // Job info
    // --------------------------------------------------
    private void OnJobTriggerEnter(PlayerCharacter playerCharacter)
    {
        // Only the server acts on trigger entry, and it shows the UI only to players not already
        // on a job.
        if(networkObject == null || networkObject.IsServer() == false || playerCharacter == null)
        {
            return;
        }

        PlayerController playerController = playerCharacter.GetPlayerController();
        if (playerController)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment && playerControllerEmployment.IsAlreadyOnAJob() == false)
            {
                ServerShowJobInfoUI(playerController);
            }
        }
    }

    private void OnJobTriggerExit(PlayerCharacter playerCharacter)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            if (playerCharacter)
            {
            }
        }
    }

    /// <summary>
    /// Sends the UI RPC only to the owner of the given controller. It carries the controller's
    /// network ID so the receiver can look the controller up.
    /// </summary>
    private void ServerShowJobInfoUI(PlayerController playerController)
    {
        if (networkObject.IsServer() == false)
            return;

        if (playerController == null)
            return;

        networkObject.SendRPC(RPC_CLIENT_SHOW_JOB_INFO_UI, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Accept action handed to the job UI. It sends the asset ID of localJobQueue's head, or
    /// Guid.Empty when that queue is empty, followed by the controller's network ID.
    /// ServerClientAcceptJob reads them in the same order. A null head in a non-empty queue sends
    /// nothing.
    /// </summary>
    private void ClientAcceptJob(PlayerController playerController)
    {
        if (playerController == null)
            return;

        if (localJobQueue.Count > 0)
        {
            T jobPrefab = localJobQueue[0];
            if (jobPrefab)
            {
                networkObject.SendRPC(RPC_SERVER_CLIENT_ACCEPT_JOB, RPCRecievers.Server, jobPrefab.GetAssetId(), playerController.networkObject.GetNetworkID());
            }
        }
        else
        {
            networkObject.SendRPC(RPC_SERVER_CLIENT_ACCEPT_JOB, RPCRecievers.Server, Guid.Empty, playerController.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// Reads the controller ID sent by RequestJob and acts only if the sender owns that controller,
    /// so a client can open the UI only for its own player.
    /// </summary>
    private void ServerRequestJob(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkId = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkId);
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment && playerControllerEmployment.IsAlreadyOnAJob() == false)
            {
                ServerShowJobInfoUI(playerController);
            }
        }
    }

    /// <summary>
    /// Runs on the owning client. When jobUIPrefab has a valid runtime key it is shown through
    /// PlayerControllerUI; otherwise the player's job canvas is used. Both routes register
    /// ClientAcceptJob as the accept action.
    /// </summary>
    private void ClientShowJobInfoUI(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkId = reader.ReadUInt32();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkId);
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                if(jobUIPrefab != null && jobUIPrefab.RuntimeKeyIsValid())
                {
                    PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
                    if (playerControllerUI)
                    {
                        playerControllerUI.ShowJobInfo(this, jobUIPrefab, ClientAcceptJob, null);
                    }
                }
                else
                {
                    playerBasedUI.GetUIJobCanvas()?.ShowJobInfoUI(this, ClientAcceptJob, null);
                }
            }
        }
    }

    /// <summary>
    /// Server side of accepting a job. A non-empty GUID names a specific prefab, which is loaded
    /// asynchronously through the network asset table and started for the sender's controller.
    /// Guid.Empty falls back to StartJob with the server's own queue.
    /// </summary>
    private void ServerClientAcceptJob(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer() == false)
            return;

        Guid jobAssetGuid = reader.ReadGUID();
        uint playerControllerNetworkId = reader.ReadUInt32();

        var controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID<PlayerController>(playerControllerNetworkId);
        if (controller && controller.networkObject.GetOwner() == info.sender)
        {
            if(jobAssetGuid != Guid.Empty)
            {
                // Checked both before the load and after it, because dispensing may be blocked
                // while the asset loads.
                if (IsServerAllowedDispenseJob() == false)
                    return;

                AssetReference jobAssetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(jobAssetGuid);
                if(jobAssetReference != null)
                {
                    AddressablesManager.LoadAssetAsync_Fix(jobAssetReference, (loadedReference) =>
                    {   
                        GameObject loadedObject = loadedReference as GameObject;
                        T jobMissionPrefabInstance = loadedObject ? loadedObject.GetComponent<JobMission>() as T : null;
                        // A failed load, a component that is not T, or a block that began during
                        // loading releases the asset and drops the request.
                        if (!jobMissionPrefabInstance || IsServerAllowedDispenseJob() == false)
                        {
                            AddressablesManager.ReleaseAssetAsync_Fix(jobAssetReference);
                            return;
                        }

                        // The asset is released in onStarted, which StartJob calls both when a job
                        // starts and when it does not.
                        StartJob(jobMissionPrefabInstance, (x) =>
                        {
                            AddressablesManager.ReleaseAssetAsync_Fix(jobAssetReference);
                        }, controller);
                    });
                }
            }
            else
            {
                // Passing null for onStarted means the outcome is not reported back.
                StartJob(controller, null);
            }
        }
    }

    /// <summary>
    /// Returns the head of jobQueue, or null when the queue is empty. With bPop false it only
    /// peeks. With bPop true it removes the head; if that empties the queue, it reshuffles with the
    /// returned job placed behind the others.
    /// </summary>
    protected virtual T GetNextAvaliableJobPrefab(bool bPop = true)
    {
        T result = null;
        if (jobQueue.Count > 0)
        {
            result = jobQueue[0];

            if (bPop)
            {
                jobQueue.RemoveAt(0);

                // Shuffle again for randomness & avoid same pattern
                if (jobQueue.Count == 0)
                {
                    ShuffleJob(result);
                }
            }
        }
        return result;
    }


    /// <summary>
    /// Returns the serialized array itself rather than a copy, so changes made through it alter
    /// this dispensor's prefab list.
    /// </summary>
    public override JobMission[] GetAllJobMissions()
    {
        return jobMissionPrefabs;
    }
}
