/*
 * Dispenses a single mining job prefab, trimming the inspector array to one entry. It allows only
 * one run at a time by blocking dispensing under its own handle from job start until the job
 * finishes.
 */
using System;

public class MinerJobDispensor : JobDispensor<MinerJobMission>
{
    protected override void OnValidate()
    {
        base.OnValidate();

        if (jobMissionPrefabs != null)
        {
            if (jobMissionPrefabs.Length > 1)
            {
                Array.Resize(ref jobMissionPrefabs, 1);
            }
        }
    }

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
