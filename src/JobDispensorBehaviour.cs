/*
 * Base for job dispensors. It registers with the JobDispensorManager while enabled, relays job
 * lifecycle events to public delegates, and keeps the server-side list of running jobs. Whether
 * dispensing is allowed comes from a local flag, a replicated server flag and the object's active
 * state combined. Several handles can block the server flag at once, and it only reopens when
 * every handle has released it. The server then broadcasts the new value by RPC so every peer
 * holds the same flag.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;


/// <summary>
/// Job dispensor provide job mission for player, let them getting a new task.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public abstract class JobDispensorBehaviour : HawkNetworkBehaviour, IJobDispensor
{
    private byte RPC_CLIENT_ALLOWED_DISPENSE_JOB;

    public delegate void JobDispensorServerJobCallback(JobDispensorBehaviour jobDispensor, JobMission jobMission);
    public delegate void JobDispensorClientJobCallback(JobDispensorBehaviour jobDispensor, JobMission jobMission, PlayerController playerController);
    public delegate void JobDispensorAllowedDispenseChanged(bool bAllowedDispenseJob);

    public JobDispensorServerJobCallback onServerJobStarted;
    public JobDispensorServerJobCallback onServerJobCompleted;
    public JobDispensorServerJobCallback onServerJobFailed;
    public JobDispensorServerJobCallback onServerJobFinished;

    public JobDispensorClientJobCallback onClientJobCompleted;
    public JobDispensorClientJobCallback onClientJobFinished;
    public JobDispensorClientJobCallback onClientJobFailed;
    public JobDispensorClientJobCallback onClientJobStarted;

    /// <summary>
    /// Listeners receive the combined IsAllowedDispenseJob result, not just the flag that changed.
    /// </summary>
    public JobDispensorAllowedDispenseChanged onAllowedDispenseChanged;

    protected GUIDComponent guidComponent;
    
    private bool bServerAllowedDispenseJob = true;
    private bool bLocalAllowedDispenseJob = true;
    private List<object> serverNotAllowedHandles = new List<object>();

    private List<JobMission> serverActiveJobs = new List<JobMission>();

    public abstract void AddLocalNextJob(JobMission prefab);
    public abstract void RemoveLocalNextJob(JobMission prefab);
    public abstract JobMission[] GetAllJobMissions();

    public abstract void StartJob(PlayerController playerController, Action<JobMission> onStarted);
    public abstract void StartJob(JobMission jobMissionPrefab, Action<JobMission> onStarted, params PlayerController[] players);

    public abstract void RequestJob(PlayerController playerController);
    
    // --------------------------------------------------
    // NetworkBehaviour Methods
    // --------------------------------------------------
    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>
    /// Enabling and disabling the object, as OrderedJobSystem does when it switches dispensors,
    /// adds it to and removes it from the manager.
    /// </summary>
    protected virtual void OnEnable()
    {
        var jobDispensorManager = UnitySingleton<JobDispensorManager>.Instance;
        if (jobDispensorManager)
        {
            jobDispensorManager.Assign(this);
        }
    }

    protected virtual void OnDisable()
    {
        if (UnitySingleton<JobDispensorManager>.InstanceExists)
        {
            UnitySingleton<JobDispensorManager>.Instance.Unassign(this);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ALLOWED_DISPENSE_JOB = networkObject.RegisterRPC(ClientAllowedDispenseJob);
    }

    // --------------------------------------------------
    // Job Callback
    // --------------------------------------------------
    public virtual void OnServerJobStarted(JobMission job)
    {
        // Overrides must call base so the job enters serverActiveJobs; OnServerJobFinished removes
        // it again.
        serverActiveJobs.Add(job);

        onServerJobStarted?.Invoke(this, job);
    }

    public virtual void OnServerJobCompleted(JobMission job)
    {
        onServerJobCompleted?.Invoke(this, job);
    }

    public virtual void OnServerJobFailed(JobMission job)
    {
        onServerJobFailed?.Invoke(this, job);
    }

    public virtual void OnServerJobFinished(JobMission job)
    {
        serverActiveJobs.Remove(job);

        onServerJobFinished?.Invoke(this, job);
    }

    public virtual void OnClientJobCompleted(JobMission job, PlayerController playerController)
    {
        onClientJobCompleted?.Invoke(this, job, playerController);
    }

    public virtual void OnClientJobFinished(JobMission job, PlayerController playerController)
    {
        onClientJobFinished?.Invoke(this, job, playerController);
    }

    public virtual void OnClientJobFailed(JobMission job, PlayerController playerController)
    {
        onClientJobFailed?.Invoke(this, job, playerController);
    }

    public virtual void OnClientJobStarted(JobMission job, PlayerController playerController)
    {
        onClientJobStarted?.Invoke(this, job, playerController);
    }

    // --------------------------------------------------
    // Dispense Job Access
    // --------------------------------------------------
    private void ClientAllowedDispenseJob(HawkNetReader reader, HawkRPCInfo info)
    {
        // Applies the server's broadcast value on each receiver.
        SetServerAllowedDispenseJob_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Purely local; no RPC is sent. Listeners fire only on an actual change.
    /// </summary>
    public void SetLocalAllowedDispenseJob(bool bLocalAllowedDispenseJob)
    {
        if (this.bLocalAllowedDispenseJob == bLocalAllowedDispenseJob)
            return;

        this.bLocalAllowedDispenseJob = bLocalAllowedDispenseJob;
        onAllowedDispenseChanged?.Invoke(IsAllowedDispenseJob());
    }

    /// <summary>
    /// Treats serverNotAllowedHandles as a set of blockers. Passing false adds the handle once;
    /// passing true removes it. The flag only turns back on when no handle remains. Example:
    /// handles A and B both block; when A releases, B is still listed and the method returns early.
    /// Only B's release reopens dispensing and sends the RPC.
    /// </summary>
    public void SetServerAllowedDispenseJob(object handle, bool bServerAllowedDispenseJob)
    {
        if(networkObject == null)
        {
            return;
        }

        if (bServerAllowedDispenseJob == true)
        {
            serverNotAllowedHandles.Remove(handle);
        }
        else
        {
            if(serverNotAllowedHandles.Contains(handle) == false)
            {
                serverNotAllowedHandles.Add(handle);
            }
        }

        if (serverNotAllowedHandles.Count > 0 && bServerAllowedDispenseJob == true)
        {
            return;
        }

        // With no change in state, neither the event nor the RPC fires.
        if (this.bServerAllowedDispenseJob == bServerAllowedDispenseJob)
            return;

        if (networkObject.IsServer())
        {
            SetServerAllowedDispenseJob_Internal(bServerAllowedDispenseJob);
        }
        else
        {
            Debug.LogError("Only the server can set the job dispensor to allow jobs " + GetType(), gameObject);
            return;
        }

        if (networkObject.IsServer())
        {
            // The server has already applied the value above. The RPC carries it to all receivers
            // so that every peer's IsAllowedDispenseJob matches the server's.
            networkObject.SendRPC(RPC_CLIENT_ALLOWED_DISPENSE_JOB, true, RPCRecievers.AllWithHost, bServerAllowedDispenseJob);
        }
    }

    private void SetServerAllowedDispenseJob_Internal(bool bServerAllowedDispenseJob)
    {
        this.bServerAllowedDispenseJob = bServerAllowedDispenseJob;
        onAllowedDispenseChanged?.Invoke(IsAllowedDispenseJob());
    }

    public bool IsAllowedDispenseJob()
    {
        // False while the GameObject is inactive, even when both flags allow dispensing.
        return bLocalAllowedDispenseJob && bServerAllowedDispenseJob && gameObject.activeInHierarchy;
    }

    public bool IsServerAllowedDispenseJob()
    {
        // Ignores the local flag and the active state; the server-side start paths check only this
        // flag.
        return bServerAllowedDispenseJob;
    }
    
    public List<JobMission> GetServerActiveJobs()
    {
        // Returns the live list, so callers see later additions and removals.
        return serverActiveJobs;
    }

    // --------------------------------------------------
    // IJobDispensor
    // --------------------------------------------------
    public Guid GetGUID()
    {
        // Caches the component on first use, and returns Guid.Empty when the object has no
        // GUIDComponent.
        if (guidComponent == false)
        {
            guidComponent = GetComponent<GUIDComponent>();

        }

        if (guidComponent)
        {
            return guidComponent.GetGUID();
        }

        return Guid.Empty;
    }
}
