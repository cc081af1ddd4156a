/*
 * Base for components that add behaviour to a JobMission on the same GameObject. Awake finds the
 * JobMission and hooks NetworkStart and RegisterCustomRPCs into its callbacks. OnEnable and
 * OnDisable attach and detach the virtual server and client event handlers, so subclasses override
 * those handlers instead of subscribing themselves. The base per-player handlers keep
 * controllersOnJob and localControllers in step with job start and finish, so overrides must call
 * the base method. It also offers lookups from a player to its job UI canvases that return null
 * when any link is missing.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class JobMissionComponent : MonoBehaviour
{
    /// <summary>
    /// Players whose server start event fired and whose server finish event has not; filled and
    /// emptied by the _Player handlers below.
    /// </summary>
    protected List<PlayerController> controllersOnJob = new List<PlayerController>();
    /// <summary>
    /// Players whose client start event fired on this peer and whose client finish event has not.
    /// </summary>
    protected List<PlayerController> localControllers = new List<PlayerController>();

    /// <summary>
    /// Null until NetworkStart runs, so code reached earlier must check it.
    /// </summary>
    protected HawkNetworkObject networkObject;
    protected JobMission jobMission;
    protected HawkNetworkManager networkManager;

    protected virtual void Awake()
    {
        networkManager = HawkNetworkManager.DefaultInstance;
        // Without a JobMission no callbacks or events are hooked, and the component does nothing
        // beyond this error.
        jobMission = GetComponent<JobMission>();
        if(jobMission)
        {
            jobMission.networkStart.AddCallback(NetworkStart);
            jobMission.registerRPCs.AddCallback(RegisterCustomRPCs);
        }
        else
        {
            Debug.LogError(GetType() + " requires a JobMission Component!", gameObject);
        }
    }

    protected virtual void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {

    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected virtual void Start()
    {

    }

    protected virtual void OnEnable()
    {
        // These subscriptions are paired with the removals in OnDisable, so a disabled component
        // receives no job events.
        if (jobMission)
        {
            jobMission.onServerJobCompleted += OnServerJobCompleted;
            jobMission.onServerJobFailed += OnServerJobFailed;
            jobMission.onServerJobStarted += OnServerJobStarted;
            jobMission.onServerJobFinished += OnServerJobFinished;
            jobMission.onServerUpdate += OnServerUpdate;

            jobMission.onServerJobStarted_Player += OnServerJobStarted_Player;
            jobMission.onServerJobFinished_Player += OnServerJobFinished_Player;

            jobMission.onClientJobCompleted += OnClientJobCompleted;
            jobMission.onClientJobFailed += OnClientJobFailed;
            jobMission.onClientJobStarted += OnClientJobStarted;
            jobMission.onClientJobFinished += OnClientJobFinished;
            jobMission.onClientUpdate += OnClientUpdate;
        }
    }

    protected virtual void OnDisable()
    {
        if (jobMission)
        {
            jobMission.onServerJobCompleted -= OnServerJobCompleted;
            jobMission.onServerJobFailed -= OnServerJobFailed;
            jobMission.onServerJobStarted -= OnServerJobStarted;
            jobMission.onServerJobFinished -= OnServerJobFinished;
            jobMission.onServerUpdate -= OnServerUpdate;

            jobMission.onServerJobStarted_Player -= OnServerJobStarted_Player;
            jobMission.onServerJobFinished_Player -= OnServerJobFinished_Player;

            jobMission.onClientJobCompleted -= OnClientJobCompleted;
            jobMission.onClientJobFailed -= OnClientJobFailed;
            jobMission.onClientJobStarted -= OnClientJobStarted;
            jobMission.onClientJobFinished -= OnClientJobFinished;
            jobMission.onClientUpdate -= OnClientUpdate;
        }
    }

    protected virtual void Update()
    {

    }

    protected virtual void FixedUpdate()
    {

    }

    protected virtual void OnServerJobCompleted()
    {

    }

    protected virtual void OnServerJobStarted()
    {

    }

    protected virtual void OnServerJobFailed()
    {

    }

    protected virtual void OnServerJobFinished()
    {

    }

    protected virtual void OnServerJobStarted_Player(PlayerController playerController)
    {
        // No duplicate check: starting the same player twice adds two entries, and each finish
        // removes one.
        controllersOnJob.Add(playerController);
    }

    protected virtual void OnServerJobFinished_Player(PlayerController playerController)
    {
        controllersOnJob.Remove(playerController);
    }

    protected virtual void OnServerUpdate()
    {

    }

    protected virtual void OnClientJobCompleted(PlayerController playerController)
    {
        
    }

    protected virtual void OnClientJobStarted(PlayerController playerController)
    {
        localControllers.Add(playerController);
    }

    protected virtual void OnClientJobFailed(PlayerController playerController)
    {
        
    }

    protected virtual void OnClientJobFinished(PlayerController playerController)
    {
        localControllers.Remove(playerController);
    }

    protected virtual void OnClientUpdate()
    {

    }

    protected virtual void OnDestroy()
    {

    }

    public ulong GetJobStartedTimestep()
    {
        if (!jobMission)
        {
            // 0 stands for there being no JobMission on this object.
            return 0;
        }

        return jobMission.GetJobStartedTimeStep();
    }

    /// <summary>
    /// Returns null if the player, its PlayerBasedUI or the job canvas is missing.
    /// </summary>
    public UIPlayerBasedJobCanvas GetUIJobCanvas(PlayerController playerController)
    {
        if(playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                return playerBasedUI.GetUIJobCanvas();
            }
        }

        return null;
    }

    public UIJobComponentCanvas GetUIJobComponentCanvas(PlayerController playerController)
    {
        UIPlayerBasedJobCanvas jobCanvas = GetUIJobCanvas(playerController);
        if (jobCanvas)
        {
            UIJobComponentCanvas jobCanvasComponent = jobCanvas.GetUIJobComponentCanvas();
            if (jobCanvasComponent)
            {
                return jobCanvasComponent;
            }
        }

        return null;
    }
}
