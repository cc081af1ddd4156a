/*
 * Runs a networked job that a group of players takes on together. The server owns the list of
 * players on the job and decides when it starts, completes or fails. Each outcome reaches a
 * player's owning machine by RPC, or by a direct call when this machine owns that player. StartJob
 * trims and stores the players, sets job minimap icons and mutual clamping, sends start notices
 * and job information, and Update then drives ServerUpdate or ClientUpdate each frame. Completion
 * or failure removes every player through ServerJobFinished and then calls DestoryJob, which
 * disables the component and destroys the network object after a delay.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using HawkNetworking;
using System.Collections;

public abstract class JobMission : HawkNetworkBehaviour
{
    [Header("Job Music")]
    [SerializeField, MusicController] private string musicGUID;

    /// <summary>
    /// Passed both to SetJobState and to PlayMusic when the job starts on a client.
    /// </summary>
    [SerializeField, Tooltip("To force a music change when the job starts")] private bool musicForce;

    [Header("Job Rewards")]
    [SerializeField] private RewardData[] rewardsOnComplete;


    [Header("Job Visiblity")]
    [Tooltip("Gameobjects in under this parent won't be visible unless your on the job")]
    [SerializeField] private PlayerVisibilityRenderer[] showJobElementsParents;

    [Header("Player Minimap Icon")]
    [SerializeField] private Sprite playerJobMinimapIcon;

    /// <summary>
    /// Checked on the server both before showing the quit prompt and before acting on a quit
    /// request from a client.
    /// </summary>
    protected bool bIsAllowedToQuit = true;

    /// <summary>
    /// Set on the server when StartJob ends and on a client when a start arrives; Update does
    /// nothing until it is true.
    /// </summary>
    protected bool bJobStarted = false;
    protected JobDispensorBehaviour jobDispensor;
    /// <summary>
    /// Server-authoritative list of players still on the job; StartJob stores the caller's list
    /// object here, and ServerJobFinished removes each player as they finish.
    /// </summary>
    protected List<PlayerController> controllersOnJob = new List<PlayerController>();
    /// <summary>
    /// Players whose job start was processed on this machine; filled in OnClientJobStarted and
    /// emptied in OnClientJobFinished.
    /// </summary>
    protected List<PlayerController> localControllersOnJob = new List<PlayerController>();

    /// <summary>
    /// Network timestep read when the server starts the job; sent to clients with the start notice
    /// and stored there by ClientJobStarted.
    /// </summary>
    protected ulong jobStartedTimeStep = 0;

    /// <summary>
    /// The default uint.MaxValue means StartJob never trims the player list.
    /// </summary>
    protected uint maxPlayers = uint.MaxValue;
    
    protected JobMissionObjective objective;
    protected JobMissionArrow arrow;

    protected PlayerController initiatorController;

    /// <summary>
    /// The same message instance is serialized on the server and deserialized into on a client;
    /// returning null skips the send or the read.
    /// </summary>
    public abstract IHawkMessage GetJobInformationMessage();

    /// <summary>
    /// RPC ids returned by RegisterRPCs and passed to SendRPC to reach the matching handler on the
    /// receiving machine.
    /// </summary>
    private byte RPC_CLIENT_JOB_STARTED;
    private byte RPC_CLIENT_JOB_COMPLETED;

    private byte RPC_CLIENT_JOB_INFORMATION;

    private byte RPC_CLIENT_JOB_FAILED;

    private byte RPC_SERVER_REQUEST_QUIT_JOB;
    private byte RPC_CLIENT_SHOW_QUIT_JOB_UI;

    private byte RPC_CLIENT_SET_PLAYER_MINIMAP_ICON;
    private byte RPC_CLIENT_SET_PLAYER_CLAMPED_TO_MINIMAP;

    /// <summary>
    /// Server events fire on the server only; the _Player variants fire once for each player.
    /// </summary>
    public Action onServerJobCompleted;
    public Action onServerJobStarted;
    public Action<PlayerController> onServerJobStarted_Player;
    public Action onServerJobFailed;

    public Action onServerJobFinished;
    public Action<PlayerController> onServerJobFinished_Player;
    public Action onServerUpdate;

    /// <summary>
    /// Client events receive the local player the outcome applies to.
    /// </summary>
    public Action<PlayerController> onClientJobCompleted;
    public Action<PlayerController> onClientJobStarted;
    public Action<PlayerController> onClientJobFailed;

    public Action<PlayerController> onClientJobFinished;
    public Action onClientUpdate;

    protected override void Awake()
    {
        base.Awake();

        objective = GetComponent<JobMissionObjective>();
        arrow = GetComponent<JobMissionArrow>();

        // Hides the job elements before anyone has joined, so only players who later start the job
        // see them.
        HideJobElementsForAll();
    }

    protected virtual void Reset()
    {
        // Runs when the component is added or reset in the editor, so every job has an objective
        // component for Awake to find.
        if (!GetComponent<JobMissionObjective>())
        {
            gameObject.AddComponent<JobMissionObjective>();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    protected virtual void OnEnable()
    {
        if (WobblyNetworkManager.Instance)
        {
            // Lets the server send current minimap icons to players who connect while the job is
            // running.
            WobblyNetworkManager.Instance.onServerPlayerConnected += this.OnServerPlayerConnected;
        }
    }

    protected virtual void OnDisable()
    {
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= this.OnServerPlayerConnected;
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_JOB_STARTED = networkObject.RegisterRPC(ClientJobStarted);
        RPC_CLIENT_JOB_COMPLETED = networkObject.RegisterRPC(ClientJobCompleted);

        RPC_CLIENT_JOB_INFORMATION = networkObject.RegisterRPC(ClientJobInformation);

        RPC_CLIENT_JOB_FAILED = networkObject.RegisterRPC(ClientJobFailed);

        RPC_SERVER_REQUEST_QUIT_JOB = networkObject.RegisterRPC(ServerRequestQuitJob);
        RPC_CLIENT_SHOW_QUIT_JOB_UI = networkObject.RegisterRPC(ClientShowQuitJobUI);

        RPC_CLIENT_SET_PLAYER_MINIMAP_ICON = networkObject.RegisterRPC(ClientSetPlayerMinimapIcon);
        RPC_CLIENT_SET_PLAYER_CLAMPED_TO_MINIMAP = networkObject.RegisterRPC(ClientSetPlayerClampedToMinimap);
    }

    protected virtual void Update()
    {
        // Without the enabled check, the one-second wait before destruction would still run
        // ServerUpdate and could fail the job a second time.
        if (networkObject == null || !bJobStarted || !enabled)
        {
            return;
        }

        // Drops players whose objects were destroyed, since Unity objects compare as false once
        // destroyed; this runs on the server and on clients.
        controllersOnJob.RemoveAll(x => !x);

        if (networkObject.IsServer())
        {
            ServerUpdate();
        }
        else
        {
            ClientUpdate();
        }
    }


    protected virtual void ServerUpdate()
    {
        // Once every player has finished, left or been destroyed, the job fails with "No Players";
        // this disables the component, so it fires only once.
        if (controllersOnJob.Count == 0)
        {
            ServerJobFailed("No Players");
        }
        
        onServerUpdate?.Invoke();
    } 

    protected virtual void ClientUpdate()
    {
        onClientUpdate?.Invoke();
    }

    public virtual void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        // Only the server starts jobs; clients learn of a start through the ClientJobStarted RPC.
        if (!networkObject.IsServer())
        {
            return;
        }

        this.jobDispensor = jobDispensor;
        this.jobStartedTimeStep = HawkNetworkManager.DefaultInstance.GetTimestep();

        // Removes elements off the end of the list if it's to long
        if(controllers != null && controllers.Count > maxPlayers)
        {
            // Example: with maxPlayers 2 and five players, RemoveRange(2, 3) keeps the first two.
            controllers.RemoveRange((int)maxPlayers, (int)(controllers.Count - maxPlayers));
        }

        // The initiator is taken before the reversal, so it is the first player passed in, which
        // then ends up last in controllersOnJob.
        initiatorController = controllers[0];
        // The caller's list object itself is stored, so the trimming and reversal above and below
        // also change the caller's list.
        controllersOnJob = controllers;
        controllersOnJob.Reverse();

        // Icons and clamping are set while every player is still in the list, before start notices
        // go out.
        ServerSetMinimapIconToJob(true);
        ServerSetClampedPlayersToMinimap(true);

        ServerJobStarted();
        ServerSendJobInformation();

        // Set last, so Update cannot run ServerUpdate while the start notices are being sent.
        this.bJobStarted = true;
    }

    /// <summary>
    /// Skips empty slots in the array; the Hide and HideAll helpers below walk the array the same
    /// way.
    /// </summary>
    private void ShowJobElements(PlayerController playerController)
    {
        if(showJobElementsParents == null)
        {
            return;
        }

        for (int i = 0; i < showJobElementsParents.Length; i++)
        {
            if (showJobElementsParents[i])
            {
                showJobElementsParents[i].Show(playerController);
            }
        }
    }

    private void HideJobElements(PlayerController playerController)
    {
        if (showJobElementsParents == null)
        {
            return;
        }

        for (int i = 0; i < showJobElementsParents.Length; i++)
        {
            if (showJobElementsParents[i])
            {
                showJobElementsParents[i].Hide(playerController);
            }
        }
    }

    private void HideJobElementsForAll()
    {
        if (showJobElementsParents == null)
        {
            return;
        }

        for (int i = 0; i < showJobElementsParents.Length; i++)
        {
            if (showJobElementsParents[i])
            {
                showJobElementsParents[i].HideAll();
            }
        }
    }

    protected virtual void DestoryJob()
    {
        // Waits one second before destroying the network object.
        DestroyJob_Internal(seconds: 1.0f);
    }

    protected void DestroyJob_Internal(float seconds)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Disabling first stops Update at once, and the enabled guards in ServerJobCompleted and
        // ServerJobFailed ignore any later outcome during the delay.
        enabled = false;

        networkObject.Destroy(seconds);
    }

    public void SetIsAllowedToQuit(bool bIsAllowedToQuit)
    {
        this.bIsAllowedToQuit = bIsAllowedToQuit;
    }

    public bool IsAllowedToQuit()
    {
        return bIsAllowedToQuit;
    }

    public bool IsControllerOnJob(PlayerController playerController)
    {
        // Looks only at the server-side list, so on a client it reflects whatever that list holds
        // there.
        return controllersOnJob.Contains(playerController);
    }

    public JobDispensorBehaviour GetJobDispensor()
    {
        return jobDispensor;
    }

    public T GetJobDispensor<T>() where T : JobDispensorBehaviour
    {
        // A dispensor of another type throws InvalidCastException, while a null dispensor comes
        // back as null.
        return (T)jobDispensor;
    }

    public uint GetMaxPlayers()
    {
        return maxPlayers;
    }

    public void SetMaxPlayers(uint maxPlayers)
    {
        this.maxPlayers = maxPlayers;
    }

    public bool IsJobStarted()
    {
        return bJobStarted;
    }

    public List<PlayerController> GetControllersOnJob()
    {
        // Returns the live list rather than a copy, so changes made by the caller change the job's
        // players.
        return controllersOnJob;
    }

    public List<PlayerController> GetLocalControllersOnJob()
    {
        return localControllersOnJob;
    }

    public ulong GetJobStartedTimeStep()
    {
        return jobStartedTimeStep;
    }

    public void IterateControllersOnJob(Action<PlayerController> expression)
    {
        // Walks backwards and skips destroyed players, so the callback can remove the current
        // player from the list without skipping anyone.
        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            if (controllersOnJob[i])
            {
                expression(controllersOnJob[i]);
            }
        }
    }

    public void ServerShowRequestQuit(PlayerController playerController)
    {
        if (!networkObject.IsServer() || !IsAllowedToQuit())
        {
            return;
        }

        // Sent only to the connection that owns the player, with that player's network id so the
        // client can find it.
        networkObject.SendRPC(RPC_CLIENT_SHOW_QUIT_JOB_UI, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    public void QuitJob(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // Remove returns false when the player was not on the job, so a repeated quit does not
            // fail that player twice.
            if (controllersOnJob.Remove(playerController))
            {
                OnServerPlayerLeftJob(playerController);
            }
        }
        else
        {
            // A client can only ask to quit for players it owns; the server checks ownership again
            // in ServerRequestQuitJob.
            if (playerController.networkObject.IsOwner())
            {
                networkObject.SendRPC(RPC_SERVER_REQUEST_QUIT_JOB, HawkNetworking.RPCRecievers.Server, playerController.networkObject.GetNetworkID());
            }
        }
    }

    protected void ServerSendJobInformation(PlayerController controller)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        IEnumerator delay()
        {
            // The message is built after the wait, so it reflects the job state 0.1 seconds after
            // the request.
            yield return new WaitForSeconds(0.1f);

            IHawkMessage message = GetJobInformationMessage();

            // The network object may be gone by the time the wait ends, and both null checks on
            // the message must pass before anything is sent.
            if (networkObject != null && message != null && !message.Equals(null))
            {
                // Payload is the player's network id followed by the serialized message;
                // ClientJobInformation reads them in that order.
                networkObject.SendRPC(RPC_CLIENT_JOB_INFORMATION, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID(), message.SerializeNonAlloc());
            }
        }

        // Why does this information fail to update if we don't have a slight delay
        this.StartCoroutine(delay());
    }

    protected void ClientRequestJobInformation(PlayerController controller)
    {
        // Clients only. The request reuses the job-information RPC with just the player id, which
        // ClientJobInformation on the server treats as a request.
        if (networkObject == null || networkObject.IsServer())
        {
            return;
        }

        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_JOB_INFORMATION, HawkNetworking.RPCRecievers.Server, controller.networkObject.GetNetworkID());
        }
    }

    protected void ServerSendJobInformation()
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        // Sends information to each live player separately, each with its own 0.1 second delay.
        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            if (controllersOnJob[i])
            {
                ServerSendJobInformation(controllersOnJob[i]);
            }
        }
    }

    public virtual void ServerJobStarted()
    {
        // The start needs a dispensor, since clients are told its GUID so that they can find it
        // again.
        if (!networkObject.IsServer() || !jobDispensor)
        {
            return;
        }

        // The dispensor hears of the start before any player, and the job-wide event fires last.
        jobDispensor.OnServerJobStarted(this);

        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            ServerJobStarted(controllersOnJob[i]);
        }

        onServerJobStarted?.Invoke();
    }

    public virtual void ServerJobStarted(PlayerController playerController)
    {
        if (playerController && jobDispensor)
        {
            // The player owned by this machine, such as the host's, gets the client start handling
            // directly instead of by RPC.
            if (playerController.networkObject.IsOwner())
            {
                OnClientJobStarted(playerController, jobStartedTimeStep);
            }
            else
            {
                // Payload order is network id, timestep, then dispensor GUID, which matches the
                // reads in ClientJobStarted.
                networkObject.SendRPC(RPC_CLIENT_JOB_STARTED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), jobStartedTimeStep, jobDispensor.GetGUID());
            }

            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if (employment)
            {
                employment.ServerJobStarted(this);
            }

            onServerJobStarted_Player?.Invoke(playerController);
        }
    }

    public virtual void ServerJobCompleted()
    {
        // After DestroyJob_Internal has disabled the component, a second completion or failure is
        // ignored.
        if(!networkObject.IsServer() || !enabled)
        {
            return;
        }

        jobDispensor?.OnServerJobCompleted(this);
        jobDispensor?.OnServerJobFinished(this);

        // Walks backwards because the per-player handler removes each player from controllersOnJob
        // through ServerJobFinished.
        for(int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            ServerJobCompleted(controllersOnJob[i]);
        }

        onServerJobCompleted?.Invoke();
        // Ends with the job-wide finish, which leads to the delayed destruction.
        ServerJobFinished();
    }

    public virtual void ServerJobCompleted(PlayerController playerController)
    {
        // Stops per-player completion once the job has been disabled.
        if(!enabled)
        {
            return;
        }

        if (playerController)
        {
            // Each reward is given for this player alone, so players are rewarded one by one.
            PlayerController[] rewardees = new[] { playerController };

            // Custom Rewards
            if(rewardsOnComplete != null)
            {
                for(int i = 0; i < rewardsOnComplete.Length; i++)
                {
                    RewardData reward = rewardsOnComplete[i];

                    if(reward)
                    {
                        reward.Reward(rewardees);
                    }
                }
            }

            if (playerController.networkObject.IsOwner())
            {
                OnClientJobCompleted(playerController);
            }
            else
            {

                networkObject.SendRPC(RPC_CLIENT_JOB_COMPLETED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
            }

            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if (employment)
            {
                employment.ServerJobCompleted(this);
            }

            // Removes the player from the job and clears its minimap state after all notices have
            // gone out.
            ServerJobFinished(playerController);
        }
    }

    public virtual void ServerJobFailed(string failedMessage)
    {
        // Same guard as completion, so a job can only end once.
        if (!networkObject.IsServer() || !enabled)
        {
            return;
        }

        jobDispensor?.OnServerJobFailed(this);
        jobDispensor?.OnServerJobFinished(this);

        Debug.Log("Server: Job Failed - " + failedMessage, gameObject);

        // Walks backwards for the same reason as completion: each player is removed while the loop
        // runs.
        for (int i = controllersOnJob.Count - 1; i >= 0; i--)
        {
            ServerJobFailed(controllersOnJob[i], failedMessage);
        }

        onServerJobFailed?.Invoke();
        ServerJobFinished();
    }

    /// <summary>
    /// Also used for a single player who leaves; in that case the job carries on for the others
    /// unless nobody is left.
    /// </summary>
    public virtual void ServerJobFailed(PlayerController playerController, string failedMessage)
    {
        if (playerController)
        {
            if (playerController.networkObject.IsOwner())
            {
                OnClientJobFailed(playerController, failedMessage);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_JOB_FAILED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), failedMessage);
            }

            PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
            if (employment)
            {
                employment.ServerJobFailed(this, failedMessage);
            }

            ServerJobFinished(playerController);
        }
    }

    protected virtual void ServerJobFinished(PlayerController playerController)
    {
        // The player is removed first, so the clamping helper below, which walks the list, only
        // pairs it with the players who remain.
        controllersOnJob.Remove(playerController);
        onServerJobFinished_Player?.Invoke(playerController);

        // Sent to every connection, so all machines restore this player's normal icon.
        ServerSetMinimapIconToJob(playerController, false);
        // Tells the finished player's owner to stop clamping each remaining player on its minimap.
        ServerSetClampedPlayersToMinimap(false, playerController);

        // And tells each remaining player's owner to stop clamping the finished player, so
        // clamping ends in both directions.
        for (int i = 0; i < controllersOnJob.Count; i++)
        {
            PlayerController controller = controllersOnJob[i];

            if (controller)
            {
                ServerSetClampedPlayerToMinimap(false, controller, playerController);
            }
        }
    }

    protected virtual void ServerJobFinished()
    {
        // The subclass hook runs before the public event and before the job is destroyed.
        this.OnServerJobFinished();
        onServerJobFinished?.Invoke();
        DestoryJob();
    }

    private void ServerSetClampedPlayersToMinimap(bool bClampToMinimap)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        List<PlayerController> controllerList = GetControllersOnJob();

        // Covers every ordered pair of different players; for example, three players make six
        // RPCs, each telling one owner to clamp one other player.
        for (int i = 0; i < controllerList.Count; i++)
        {
            PlayerController controller = controllerList[i];

            if (controller)
            {
                for (int j = 0; j < controllerList.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    ServerSetClampedPlayerToMinimap(bClampToMinimap, controller, controllerList[j]);
                }
            }
        }
    }

    private void ServerSetClampedPlayersToMinimap(bool bClampToMinimap, PlayerController playerController)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        List<PlayerController> controllerList = GetControllersOnJob();

        // Pairs the given player with every other player in the list, each RPC going to the given
        // player's owner.
        for (int i = 0; i < controllerList.Count; i++)
        {
            if (playerController == controllerList[i])
            {
                continue;
            }

            ServerSetClampedPlayerToMinimap(bClampToMinimap, playerController, controllerList[i]);
        }
    }

    private void ServerSetClampedPlayerToMinimap(bool bClampToMinimap, PlayerController theirController, PlayerController clampController)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Payload order is the flag, the receiving player's id, then the id of the player to
        // clamp, which matches ClientSetPlayerClampedToMinimap.
        networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_CLAMPED_TO_MINIMAP, theirController.networkObject.GetOwner(), bClampToMinimap, theirController.networkObject.GetNetworkID(), clampController.networkObject.GetNetworkID());
    }

    private void ServerSetMinimapIconToJob(bool bUseJobMinimapIcon, HawkConnection target = null)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        List<PlayerController> controllerList = GetControllersOnJob();

        for (int i = 0; i < controllerList.Count; i++)
        {
            PlayerController controller = controllerList[i];
            ServerSetMinimapIconToJob(controller, bUseJobMinimapIcon, target);
        }
    }

    private void ServerSetMinimapIconToJob(PlayerController controller, bool bUseJobMinimapIcon, HawkConnection target = null)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (controller)
        {
            if (target != null)
            {
                // With a target, only that connection is told, as with a newly connected player;
                // without one, every machine is told.
                networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_MINIMAP_ICON, target, bUseJobMinimapIcon, controller.networkObject.GetNetworkID());
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_SET_PLAYER_MINIMAP_ICON, RPCRecievers.All, bUseJobMinimapIcon, controller.networkObject.GetNetworkID());
            }
        }
    }

    private void OnServerPlayerConnected(HawkConnection connection)
    {
        // Sends the job icon state of every current player to the new connection, using whether
        // the job object is active in the scene as the flag.
        ServerSetMinimapIconToJob(gameObject.activeInHierarchy, connection);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<MusicManager>.InstanceExists)
        {
            // Stops any music this job started when the job object goes away.
            UnitySingleton<MusicManager>.Instance.StopMusic(this, true);
        }
    }

    protected virtual void OnServerJobFinished()
    {

    }

    protected virtual void OnServerPlayerLeftJob(PlayerController playerController)
    {
        // Leaving counts as failing for that player alone, and the job-wide failure follows only
        // once the list is empty.
        ServerJobFailed(playerController, "You left the job");
    }

    protected virtual void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        if (!playerController)
        {
            return;
        }

        // The player is added before the cutscene check, so the finish handling that follows a
        // forced quit can remove it again.
        localControllersOnJob.Add(playerController);

        if(UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
        {
            // A player who is in a cutscene quits at once; on a client this sends a quit request,
            // while on the server it fails the player directly.
            QuitJob(playerController);
            return;
        }

        PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();

        // Job elements are shown only to players that have an employment component.
        if (employment)
        {
            ShowJobElements(playerController);
            employment.ClientJobStarted(this);
        }

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();

        if (playerBasedUI)
        {
            playerBasedUI.GetUIJobCanvas()?.HideJobInfoUI();
        }
        
        if (!string.IsNullOrEmpty(musicGUID))
        {
            UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Active, musicForce);
            UnitySingleton<MusicManager>.Instance.PlayMusic(this, musicGUID, musicForce);
        }

        // Lets Update run ClientUpdate on this machine.
        bJobStarted = true;

        if (jobDispensor)
        {
            jobDispensor.OnClientJobStarted(this, playerController);
        }

        onClientJobStarted?.Invoke(playerController);
        // Runs the information hook at once, before any information message from the server has
        // arrived.
        OnClientJobInformation(playerController);
    }

    protected virtual void OnClientJobFailed(PlayerController playerController, string failedMessage)
    {
        if (!playerController)
        {
            return;
        }

        Debug.Log("Client: Job Failed - " + failedMessage, gameObject);

        PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
        if (employment)
        {
            employment.ClientJobFailed(this);
        }

        // The music state is set before the music stops; completion does the same with the success
        // state.
        UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Failed);
        UnitySingleton<MusicManager>.Instance.StopMusic(this, true);

        if (jobDispensor)
        {
            jobDispensor.OnClientJobFailed(this, playerController);
        }

        onClientJobFailed?.Invoke(playerController);
        // The shared finish handling runs after the failure notices.
        OnClientJobFinished(playerController);
    }

    protected virtual void OnClientJobCompleted(PlayerController playerController)
    {
        if (!playerController)
        {
            return;
        }

        PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
        if (employment)
        {
            employment.ClientJobCompleted(this);
        }

        UnitySingleton<MusicManager>.Instance.SetJobState(this, MusicManager.MusicJobState.Success);
        UnitySingleton<MusicManager>.Instance.StopMusic(this, true);

        if (jobDispensor)
        {
            jobDispensor.OnClientJobCompleted(this, playerController);
        }

        onClientJobCompleted?.Invoke(playerController);
        OnClientJobFinished(playerController);
    }

    protected virtual void OnClientJobFinished(PlayerController playerController)
    {
        onClientJobFinished?.Invoke(playerController);

        // Removing the player here lets a later start for the same player add it again.
        localControllersOnJob.Remove(playerController);

        UnitySingleton<MusicManager>.Instance.PlayDefault(false);

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();

        if (playerBasedUI)
        {
            UIPlayerBasedJobCanvas uiJobCanvas = playerBasedUI.GetUIJobCanvas();
            
            if (uiJobCanvas)
            {
                uiJobCanvas.HideJobRequestQuit();
            }
        }

        if (jobDispensor)
        {
            jobDispensor.OnClientJobFinished(this, playerController);
        }

        // Hiding the elements last hides them for this player only, as Show did at the start.
        HideJobElements(playerController);
    }

    protected virtual void OnClientJobInformation(PlayerController playerController)
    {

    }

    private void ClientSetPlayerClampedToMinimap(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads in the order that ServerSetClampedPlayerToMinimap wrote them: flag, receiving
        // player, player to clamp.
        bool bClampToMinimap = reader.ReadBoolean();

        PlayerController them = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        PlayerController clampController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if (them && clampController)
        {
            clampController.SetClampOnMinimap(bClampToMinimap, them);
        }
    }

    private void ClientSetPlayerMinimapIcon(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bUseJobMinimapIcon = reader.ReadBoolean();
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if (controller)
        {
            // Falls back to the normal icon when no job icon is assigned, even if the job icon was
            // asked for.
            if (bUseJobMinimapIcon && playerJobMinimapIcon)
            {
                controller.SetMinimapIcon(playerJobMinimapIcon);
            }
            else
            {
                controller.ResetMinimapIcon();
            }
        }
    }

    private void ServerRequestQuitJob(HawkNetReader reader, HawkRPCInfo info)
    {
        // When quitting is not allowed, the request is dropped without a reply.
        if (IsAllowedToQuit())
        {
            PlayerController playerController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

            // The sender must own the player it names, so a client can only quit for its own
            // players.
            if (playerController && playerController.networkObject.GetOwner() == info.sender)
            {
                QuitJob(playerController);
            }
        }
    }

    private void ClientShowQuitJobUI(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<PlayerController>(reader.ReadUInt32());

        if (playerController && playerController.networkObject.IsOwner())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            
            if (playerBasedUI)
            {
                UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                
                if (jobCanvas)
                {
                    // The prompt gets QuitJob as its callback, which on this client sends the quit
                    // request back to the server.
                    jobCanvas.ShowJobRequestQuit(QuitJob, null);
                }
            }
        }
    }

    private void ClientJobStarted(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads in the order that ServerJobStarted wrote them: id, timestep, dispensor GUID.
        uint playerNetworkID = reader.ReadUInt32();

        jobStartedTimeStep = reader.ReadUInt64();        
        Guid jobDispensorGUID = reader.ReadGUID();

        // A client only gets its dispensor reference here, since StartJob sets it on the server
        // alone.
        jobDispensor = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(jobDispensorGUID);

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);

        if (playerController)
        {
            OnClientJobStarted(playerController, jobStartedTimeStep);
        }
    }

    private void ClientJobCompleted(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerNetworkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);

        if (playerController)
        {
            OnClientJobCompleted(playerController);
        }
    }

    private void ClientJobFailed(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerNetworkID = reader.ReadUInt32();
        string failedMessage = reader.ReadString();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);

        if (playerController)
        {
            OnClientJobFailed(playerController, failedMessage);
        }
    }

    private void ClientJobInformation(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if (controller)
        {
            // On the server, a message from a non-host sender is a request carrying only a player
            // id, so the server replies with that player's information.
            if (networkObject.IsServer() && !info.sender.IsHost)
            {
                ServerSendJobInformation(controller);

                return;
            }

            IHawkMessage message = GetJobInformationMessage();

            if (message != null)
            {
                // Otherwise the payload after the id is read into the subclass message, and then
                // the hook can apply it.
                message.Deserialize(reader.ReadBytesAndSize());
                OnClientJobInformation(controller);
            }
        }
    }

    // Gizmos

    protected virtual void OnDrawGizmos()
    {

    }
}
