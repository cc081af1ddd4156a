/*
 * Allows one woodcutter job at a time by blocking dispensing from server start to finish.
 */
using HawkNetworking;
using UnityEngine;

public class WoodCutterJobDispensor : JobDispensor<WoodCutterJobMission>
{
    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);
        SetServerAllowedDispenseJob(this, false);
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);
        SetServerAllowedDispenseJob(this, true);
    }
}
