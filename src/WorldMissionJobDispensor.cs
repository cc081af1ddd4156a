/*
 * Dispenses any job mission. When bOnlyOneActiveJob is set, dispensing is blocked while a job runs
 * and re-enabled when it finishes. Otherwise jobs can overlap.
 */
using HawkNetworking;
using UnityEngine;

public class WorldMissionJobDispensor : JobDispensor<JobMission>
{
    [SerializeField] private bool bOnlyOneActiveJob;
    
    protected override void Awake()
    {
        base.Awake();
    }

    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);
        if (bOnlyOneActiveJob)
            SetServerAllowedDispenseJob(this, false);
    }
    
    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);
        if (bOnlyOneActiveJob)
            SetServerAllowedDispenseJob(this, true);
    }
}
