/*
 * Gives each player on a job a countdown and ends the job for them when it reaches zero.
 * JobMissionTimerPlayerData derives the remaining time as the job length times 1000, minus the
 * timesteps elapsed since its start timestep, and raises onTimeUpdated when that value changes.
 * JobMissionTimer ticks the entries every frame while bRunning. On the server's update it removes
 * expired or invalid entries and completes or fails the job for the valid ones. ServerSetRunning
 * switches running on the server, relays it to other peers and gives every player on the job a
 * fresh start timestep, which SetStartTimestep forwards to remote owning clients.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

class JobMissionTimerPlayerData
{
    public delegate void TimeUpdated(JobMissionTimerPlayerData timeData);

    public TimeUpdated onTimeUpdated;

    private PlayerController controller;
    /// <summary>
    /// timeRemaining uses the timestep scale, with the configured seconds multiplied by 1000; 0
    /// means expired or no timer.
    /// </summary>
    private ulong timeRemaining = 0,
        startTimestep = 0;

    private JobMissionTimer timerMission;

    public JobMissionTimerPlayerData(PlayerController controller, JobMissionTimer timerMission)
    {
        this.controller = controller;
        this.timerMission = timerMission;
        if (timerMission)
        {
            startTimestep = timerMission.GetJobStartedTimestep();
            // For example, 60 seconds gives 60000.
            timeRemaining = timerMission.GetJobTimerInSeconds() * 1000;
        }
    }

    public void Update()
    {
        // Once timeRemaining reaches 0 the entry stops recomputing; a zero-length timer starts at
        // 0 and so never counts.
        if(timeRemaining > 0 && timerMission)
        {
            ulong currentTimestep = HawkNetworkManager.DefaultInstance.GetTimestep() - startTimestep;
            // Signed so it can go negative: 60 seconds with 15000 elapsed gives 60000 - 15000 =
            // 45000, and 60300 elapsed gives -300.
            Int64 newTimeRemaining = (Int64)timerMission.GetJobTimerInSeconds() * 1000 - (Int64)currentTimestep;
            // A negative value cast to ulong can never equal a stored remaining time, so it always
            // enters this branch and is clamped to 0.
            if (timeRemaining != (ulong)newTimeRemaining)
            {
                if (newTimeRemaining <= 0)
                {
                    timeRemaining = 0;
                }
                else
                {
                    timeRemaining = (ulong)newTimeRemaining;
                }

                // Fires once per change, including the final drop to 0.
                onTimeUpdated?.Invoke(this);
            }
        }
    }

    public override string ToString()
    {
        string timerString = "";
        // Whole seconds, rounded down: 45000 shows as 45, 125000 as 02:05, and 999 as 00.
        ulong timeRemainingSeconds = timeRemaining / 1000;

        ulong minutes = timeRemainingSeconds / 60, seconds = timeRemainingSeconds % 60;

        if (minutes == 0)
        {
            timerString = seconds.ToString("D2");
        }
        else
        {
            timerString = minutes.ToString("D2") + ":" + seconds.ToString("D2");
        }

        return timerString;
    }

    public PlayerController GetPlayerController()
    {
        return controller;
    }

    /// <summary>
    /// Also resets the remaining time to the full length, which stands until Update recomputes and
    /// reports it.
    /// </summary>
    public void SetStartTimestep(ulong startTimestep)
    {
        this.startTimestep = startTimestep;
        if (timerMission)
        {
            timeRemaining = timerMission.GetJobTimerInSeconds() * 1000;
        }
    }

    public bool HasRanOutOfTime()
    {
        // Zero remaining counts as out of time, except for a zero-length timer, which means no
        // timer.
        return timeRemaining == 0 && !(timerMission && timerMission.GetJobTimerInSeconds() == 0);
    }

    public bool IsValid()
    {
        return controller != null;
    }

    public ulong GetTimeRemaining()
    {
        return timeRemaining;
    }
}

[DisallowMultipleComponent]
public class JobMissionTimer : JobMissionComponent
{
    private byte RPC_CLIENT_UPDATE_START_TIMESTEP = 0, RPC_CLIENT_SET_RUNNING = 0;

    /// <summary>
    /// The Range caps the inspector value at 16 minutes, which is 960 seconds.
    /// </summary>
    [Tooltip("How long the player has to complete this job, setting this to zero means there is no timer")]
    [Range(0, 16 * 60)]
    [SerializeField]
    private ulong jobTimerInSeconds = 60;

    [SerializeField]
    private bool bStartOnAwake = true;

    /// <summary>
    /// Asked when a player's time runs out; when it is null or returns false, the job fails instead
    /// of completing.
    /// </summary>
    public Func<PlayerController, bool> onTimerFinishedShouldJobSuccess = null;

    private List<JobMissionTimerPlayerData> playersData = new List<JobMissionTimerPlayerData>();
    private bool bRunning = false;

    protected override void Awake()
    {
        base.Awake();
        // The initial running state comes from the inspector; ServerSetRunning changes it later.
        bRunning = bStartOnAwake;
    }

    protected override void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterCustomRPCs(networkObject);
        RPC_CLIENT_UPDATE_START_TIMESTEP = networkObject.RegisterRPC(ClientUpdateStartTimestep);
        RPC_CLIENT_SET_RUNNING = networkObject.RegisterRPC(ClientSetRunning);
    }

    /// <summary>
    /// Counting happens on every peer each frame; only OnServerUpdate acts on expiry.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        UpdateTimeRemaining();
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (bRunning)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = playersData.Count - 1; i >= 0; i--)
            {
                JobMissionTimerPlayerData data = playersData[i];
                if (data.HasRanOutOfTime() || !data.IsValid())
                {
                    // Removed before the outcome is reported, so the same entry is not judged
                    // again on later updates.
                    playersData.RemoveAt(i);
                    // Entries without a valid controller are dropped without reporting an outcome.
                    if (data.IsValid() && jobMission)
                    {
                        if (onTimerFinishedShouldJobSuccess != null && onTimerFinishedShouldJobSuccess(data.GetPlayerController()))
                        {
                            jobMission.ServerJobCompleted(data.GetPlayerController());
                        }
                        else
                        {
                            jobMission.ServerJobFailed(data.GetPlayerController(), "Ran out of time");
                        }
                    }
                }
            }
        }
    }

    private void UpdateTimeRemaining()
    {
        if (!bRunning)
        {
            return;
        }

        foreach (JobMissionTimerPlayerData data in playersData)
        {
            data.Update();
        }
    }

    /// <summary>
    /// Creating the entry first ensures a timer entry exists for any player whose timer is shown.
    /// </summary>
    public void Show(PlayerController playerController)
    {
        //Internal stuff to create the time data playerController
        JobMissionTimerPlayerData timerData = GetOrCreateData(playerController);
        if(timerData != null)
        {
            UIJobComponentCanvas jobCanvas = GetUIJobComponentCanvas(playerController);
            if(jobCanvas)
            {
                UIJobComponentJobTimer jobTimer = jobCanvas.GetJobTimer();
                if(jobTimer)
                {
                    jobTimer.Show();
                }
            }
        }
    }

    public void Hide(PlayerController playerController)
    {
        UIJobComponentCanvas jobCanvas = GetUIJobComponentCanvas(playerController);
        if (jobCanvas)
        {
            UIJobComponentJobTimer jobTimer = jobCanvas.GetJobTimer();
            if (jobTimer)
            {
                jobTimer.Hide();
            }
        }
    }

    protected override void OnServerJobStarted_Player(PlayerController playerController)
    {
        base.OnServerJobStarted_Player(playerController);

        GetOrCreateData(playerController);
    }

    protected override void OnServerJobFinished_Player(PlayerController playerController)
    {
        base.OnServerJobFinished_Player(playerController);

        RemoveData(playerController);
    }

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        JobMissionTimerPlayerData data = GetOrCreateData(playerController);
        if (data != null)
        {
            UIJobComponentCanvas jobCanvas = GetUIJobComponentCanvas(playerController);
            if (jobCanvas)
            {
                UIJobComponentJobTimer timer = jobCanvas.GetJobTimer();
                if (timer)
                {
                    //This listens for when the time updated on the timer
                    data.onTimeUpdated += (x) =>
                    {
                        // Guards against the timer UI object being destroyed while the entry still
                        // exists.
                        if (timer)
                        {
                            timer.SetTimerText(x.ToString());
                        }
                    };

                    // Seeds the text so it is right before the first change event.
                    timer.SetTimerText(data.ToString());
                }
            }
        }

        // When the timer is not running, the UI stays hidden until SetRunning_Internal shows it.
        if (bRunning)
        {
            Show(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        Hide(playerController);
        // Once the entry is removed it is no longer ticked, so the listener attached above is no
        // longer invoked.
        RemoveData(playerController);
    }

    /// <summary>
    /// This gets sent to the owning client when SetStartTimestep gets called on the server
    /// Sets the new startTimestep for this playerController
    /// </summary>
    private void ClientUpdateStartTimestep(HawkNetReader reader, HawkRPCInfo info)
    {
        // The start timestep is read only for the local controller; the payload order is network
        // id then timestep, matching the send in SetStartTimestep.
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.IsLocal())
        {
            ulong startTimestep = reader.ReadUInt64();
            SetStartTimestep(playerController, startTimestep);
        }
    }

    private void ClientSetRunning(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the state in ServerSetRunning, so it ignores this relay.
        if (networkObject.IsServer())
        {
            return;
        }

        bool bNewRunning = reader.ReadBoolean();
        SetRunning_Internal(bNewRunning);
    }

    public void ServerSetRunning(bool bRunning, bool bResetTimer = true)
    {
        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            SetRunning_Internal(bRunning);
            // Captured once so every player on the job gets the same start timestep.
            ulong startTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();

            // The running state reaches other peers here; each player's start timestep follows in
            // separate RPCs from SetStartTimestep.
            networkObject.SendRPC(RPC_CLIENT_SET_RUNNING, RPCRecievers.OTHERS, bRunning);
            foreach (PlayerController playerController in controllersOnJob)
            {
                SetStartTimestep(playerController, startTimestep);
            }
        }
        else
        {
            Debug.LogError(typeof(JobMissionTimer) + " Clients cannot SetRunning, this has to be done by the server!", gameObject);
        }
    }

    private void SetRunning_Internal(bool bRunning)
    {
        this.bRunning = bRunning;
        // Only players local to this peer have their timer UI shown or hidden.
        for (int i = 0; i < localControllers.Count; i++)
        {
            PlayerController playerController = localControllers[i];
            if (playerController)
            {
                if (bRunning)
                {
                    Show(playerController);
                }
                else
                {
                    Hide(playerController);
                }
            }
        }
    }

    private JobMissionTimerPlayerData GetOrCreateData(PlayerController playerController)
    {
        JobMissionTimerPlayerData data = playersData.Find(x => x.GetPlayerController() == playerController);
        if (data == null)
        {
            data = new JobMissionTimerPlayerData(playerController, this);
            playersData.Add(data);
        }

        return data;
    }

    private void RemoveData(PlayerController playerController)
    {
        playersData.RemoveAll(x => x.GetPlayerController() == null || x.GetPlayerController() == playerController);
    }

    public ulong GetJobTimerInSeconds()
    {
        return jobTimerInSeconds;
    }

    public void SetStartTimestep(PlayerController playerController, ulong startTimestep)
    {
        // No entry is created here; a player without one only has the RPC forwarded.
        JobMissionTimerPlayerData data = playersData.Find(x => x.GetPlayerController() == playerController);
        if (data != null)
        {
            data.SetStartTimestep(startTimestep);
        }

        if (networkObject != null && networkObject.IsServer())
        {
            // A player local to the server was updated directly above, so only remote owners get
            // the RPC.
            if (playerController && !playerController.IsLocal())
            {
                networkObject.SendRPC(RPC_CLIENT_UPDATE_START_TIMESTEP, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), startTimestep);
            }
        }
    }
}
