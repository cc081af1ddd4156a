/*
 * Counts elapsed time per player for a job and feeds it to each local player's stopwatch display.
 * MissionStopwatchPlayerData holds one player's start timestep and last elapsed value. Its Update
 * is driven every frame by JobMissionStopwatch.Update and raises onStopwatchUpdated only when the
 * value changes. JobMissionStopwatch creates an entry on server or client job start and removes it
 * on server job finish, and StartStopwatch restarts every entry from a common timestep.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

class MissionStopwatchPlayerData
{
    private PlayerController controller;
    /// <summary>
    /// Both values are in network timestep units; currentStopwatchMiliseconds is the last elapsed
    /// value reported.
    /// </summary>
    private ulong startTimestep = 0, currentStopwatchMiliseconds = 0;
    private bool bStarted = false;

    private JobMissionStopwatch stopwatchMission;

    public delegate void StopwatchUpdated(ulong miliseconds);

    public event StopwatchUpdated onStopwatchUpdated;

    public MissionStopwatchPlayerData(PlayerController controller, JobMissionStopwatch stopwatchMission)
    {
        this.controller = controller;
        this.stopwatchMission = stopwatchMission;

        if (stopwatchMission)
        {
            // Starts from the job's start timestep, but counting waits until StartStopwatch sets
            // bStarted.
            startTimestep = stopwatchMission.GetJobStartedTimestep();
        }
    }

    public void Update()
    {
        if(bStarted)
        {
            // The signed difference is clamped at zero: start 5000 with current 4800 gives 0
            // rather than wrapping, and current 7500 gives 2500.
            ulong currentStopwatch = (ulong)System.Math.Max(0L, (long)HawkNetworkManager.DefaultInstance.GetTimestep() - (long)startTimestep);
            // Unchanged values raise no event, so listeners are called once per distinct value.
            if (currentStopwatch != currentStopwatchMiliseconds)
            {
                currentStopwatchMiliseconds = currentStopwatch;
                onStopwatchUpdated?.Invoke(currentStopwatchMiliseconds);
            }
        }
    }

    public void StartStopwatch()
    {
        StartStopwatch(HawkNetworkManager.DefaultInstance.GetTimestep());
    }

    public void StartStopwatch(ulong serverStartTimestep)
    {
        startTimestep = serverStartTimestep;
        bStarted = true;
    }

    /// <summary>
    /// Only stops counting; GetTime keeps returning the last value.
    /// </summary>
    public void StopStopwatch()
    {
        bStarted = false;
    }

    public PlayerController GetPlayerController()
    {
        return controller;
    }

    public ulong GetTime()
    {
        return currentStopwatchMiliseconds;
    }

    public bool IsValid()
    {
        return controller != null;
    }
}

[DisallowMultipleComponent]
public class JobMissionStopwatch : JobMissionComponent
{
    private List<MissionStopwatchPlayerData> playersData = new List<MissionStopwatchPlayerData>();

    protected override void Awake()
    {
        base.Awake();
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

    protected override void Update()
    {
        base.Update();

        // Ticks every entry each frame on whichever peer holds them.
        foreach (MissionStopwatchPlayerData data in playersData)
        {
            data.Update();
        }
    }

    public void StartStopwatch()
    {
        StartStopwatch(HawkNetworkManager.DefaultInstance.GetTimestep());
    }

    /// <summary>
    /// Restarts all entries, not just one player's, from the given timestep.
    /// </summary>
    public void StartStopwatch(ulong serverStartTimestep)
    {
        foreach (MissionStopwatchPlayerData data in playersData)
        {
            data.StartStopwatch(serverStartTimestep);
        }
    }

    public void StopStopwatch()
    {
        foreach (MissionStopwatchPlayerData data in playersData)
        {
            data.StopStopwatch();
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        MissionStopwatchPlayerData stopwatchData = GetOrCreateData(playerController);
        UIPlayerBasedJobCanvas jobCanvas = playerController.GetPlayerBasedUI().GetUIJobCanvas();

        if (stopwatchData != null && jobCanvas)
        {
            UIJobComponentCanvas jobCanvasComponent = jobCanvas.GetUIJobComponentCanvas();
            if (jobCanvasComponent)
            {
                // The display subscribes to changes and is seeded with the current value so it is
                // correct before the first change.
                stopwatchData.onStopwatchUpdated += jobCanvasComponent.SetJobStopwatch;
                jobCanvasComponent.SetJobStopwatch(stopwatchData.GetTime());

                jobCanvasComponent.ShowJobStopwatch();
            }
        }

        // Restarts every entry held here from the current timestep each time a local player starts
        // the job.
        StartStopwatch();
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        UIPlayerBasedJobCanvas jobCanvas = playerController.GetPlayerBasedUI().GetUIJobCanvas();
        if (jobCanvas)
        {
            UIJobComponentCanvas jobCanvasComponent = jobCanvas.GetUIJobComponentCanvas();
            if (jobCanvasComponent)
            {
                jobCanvasComponent.HideJobStopwatch();
            }
        }
    }

    private MissionStopwatchPlayerData GetOrCreateData(PlayerController playerController)
    {
        // Entries are matched by controller, so each player gets at most one from this method.
        MissionStopwatchPlayerData data = playersData.Find(x => x.GetPlayerController() == playerController);
        if (data == null)
        {
            data = new MissionStopwatchPlayerData(playerController, this);
            playersData.Add(data);
        }

        return data;
    }

    private void RemoveData(PlayerController playerController)
    {
        // Also purges entries whose controller compares equal to null.
        playersData.RemoveAll(x => x.GetPlayerController() == null || x.GetPlayerController() == playerController);
    }
}
