/*
 * Lets only one science machine job run at a time: dispensing is turned off when a job starts on
 * the server and turned back on when it finishes.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

public class ScienceMachineJobDispensor : JobDispensor<ScienceMachineJobMission>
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
