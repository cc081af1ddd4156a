/*
 * Runs a synchronised race start countdown. The server picks a start timestep from the network
 * clock, starts locally and sends that timestep to the other peers. Each peer then derives the
 * whole seconds remaining from its own network timestep every frame. When the value changes, it
 * raises onCountdownUpdated and updates the countdown UI of local players. At zero it raises
 * onCountdownFinished, which RaceJobMission uses to start the timer and unlock the racers.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class RaceJobMissionStartCountdown : JobMissionComponent
{
    byte RPC_CLIENT_START_COUNTDOWN;

    /// <summary>
    /// Length of the countdown in whole seconds. Remaining time is measured against this in
    /// milliseconds.
    /// </summary>
    const int Seconds = 6;
    public Action<ulong> onCountdownUpdated;
    public Action onCountdownFinished;
    /// <summary>
    /// Last whole-second value reported. Update compares against it, so listeners fire only when
    /// the displayed second changes.
    /// </summary>
    ulong timeRemaining;
    /// <summary>
    /// Network timestep at which the countdown began. Every peer measures from this same value.
    /// </summary>
    ulong startTimestep;
    bool bRunning;

    protected override void Awake()
    {
        base.Awake();
    }
    
    protected override void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterCustomRPCs(networkObject);

        RPC_CLIENT_START_COUNTDOWN = networkObject.RegisterRPC(ClientStartCountdown);
    }

    /// <summary>
    /// Remaining whole seconds are computed with integer division, which truncates. For example, at
    /// 2500 ms elapsed: 6000 - 2500 = 3500, and 3500 / 1000 = 3. At 5200 ms elapsed, 800 / 1000 =
    /// 0, so zero is reached after five full seconds.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        
        /// Once countdown has started, simply calculate the difference between the 
        /// Current and initial timesteps
        if (networkManager && bRunning)
        {
            ulong msSinceStart = networkManager.GetTimestep() - startTimestep;
            long msRemaining = Seconds * 1000 - (long)msSinceStart; 
            msRemaining /= 1000;
            
            if ((long)timeRemaining != msRemaining)
            {
                // Any value at or below zero ends the countdown. Clearing bRunning means the
                // finish is reported only once.
                if (msRemaining <= 0)
                {
                    timeRemaining = 0;
                    bRunning = false;
                }
                else
                {
                    timeRemaining = (ulong)msRemaining;
                }

                OnCountdownUpdated(timeRemaining);
            }
        }
    }

    /// <summary>
    /// Only the server may start the countdown. The same timestep is used locally and in the RPC,
    /// so every peer counts from one moment.
    /// </summary>
    public void StartCoundown()
    {
        if (networkObject == null || !networkManager)
            return;
        if (networkObject.IsServer())
        {
            /// Start countdown locally
            ulong timestep = networkManager.GetTimestep();
            StartCountdown_Internal(timestep);
            /// Notify clients
            networkObject.SendRPC(RPC_CLIENT_START_COUNTDOWN, RPCRecievers.Others, timestep);
        }
        else
        {
            // Clients start only through ClientStartCountdown.
            Debug.LogError("Clients cannot start the countdown");
        }
    }

    /// Called by RaceJobMission
    public void Show(PlayerController playerController)
    {
        UIPlayerBasedJobCanvas playerBasedJobCanvas = GetUIJobCanvas(playerController);
        if (playerBasedJobCanvas)
        {
            UIRaceJobComponentCanvas raceJobComponentCanvas = playerBasedJobCanvas.GetUIRaceJobComponentCanvas();
            if (raceJobComponentCanvas)
            {
                UIRaceJobComponentJobStartCountdown startCountdown = raceJobComponentCanvas.GetStartCountdown();
                if (startCountdown)
                {
                    startCountdown.Show();
                }
            }
        }
    }

    /// Called by RaceJobMission
    public void Hide(PlayerController playerController)
    {
        UIPlayerBasedJobCanvas playerBasedJobCanvas = GetUIJobCanvas(playerController);
        if (playerBasedJobCanvas)
        {
            UIRaceJobComponentCanvas raceJobComponentCanvas = playerBasedJobCanvas.GetUIRaceJobComponentCanvas();
            if (raceJobComponentCanvas)
            {
                UIRaceJobComponentJobStartCountdown startCountdown = raceJobComponentCanvas.GetStartCountdown();
                if (startCountdown)
                {
                    startCountdown.Hide();
                }
            }
        }
    }

    /// <summary>
    /// Shared by the server start and the client RPC. It shows the countdown UI to local players,
    /// and the per-frame Update then fills in the number.
    /// </summary>
    void StartCountdown_Internal(ulong startTimestep)
    {
        /// Begin countdown
        this.startTimestep = startTimestep;
        bRunning = true;
        
        /// Notify the local players
        foreach(PlayerController playerController in localControllers)
        {
            /// The UI will automatically update when we set the timer
            Show(playerController);
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        // A player whose job starts on this client after the countdown has begun still gets the
        // UI.
        if(bRunning)
        {
            /// Receiving notification after countdown has already started
            Show(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        
        /// Simply hide the local UI
        Hide(playerController);
    }

    /// <summary>
    /// Notifies subscribers and updates the UI of every local player. When seconds is 0, it also
    /// raises the finished event and starts a one-second fade on the countdown UI.
    /// </summary>
    void OnCountdownUpdated(ulong seconds)
    {
        onCountdownUpdated?.Invoke(timeRemaining);

        bool countdownFinished = seconds == 0;
        if (countdownFinished)
        {
            onCountdownFinished?.Invoke();
        }
        
        /// Only affects the UI of local players
        foreach (PlayerController playerController in localControllers)
        {
            UIPlayerBasedJobCanvas playerBasedJobCanvas = GetUIJobCanvas(playerController);
            if (playerBasedJobCanvas)
            {
                UIRaceJobComponentCanvas raceJobComponentCanvas = playerBasedJobCanvas.GetUIRaceJobComponentCanvas();
                if (raceJobComponentCanvas)
                {
                    UIRaceJobComponentJobStartCountdown startCountdown = raceJobComponentCanvas.GetStartCountdown();
                    if (startCountdown)
                    {
                        startCountdown.SetCountdown(seconds);

                        if (countdownFinished)
                        {
                            /// Slow delay before fading away
                            startCountdown.Hide(1.0f);
                        }
                    }
                }
            }
        }
    }

    void ClientStartCountdown(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already started its countdown in StartCoundown.
        if (networkObject.IsServer())
            return;

        /// Read when countdown started
        ulong timestep = reader.ReadUInt64();
        StartCountdown_Internal(timestep);
    }
}
