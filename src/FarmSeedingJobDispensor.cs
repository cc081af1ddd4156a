/// <summary>
/// Seeding dispensor for a FarmJobSystem. Pre-setup stores the system and calls
/// FarmSetup_PreJobStart on the first mission prefab, and post-setup does nothing. It switches its
/// own dispense permission off when a job starts and back on when the job finishes. A completed job
/// reports DispensorFinished and a failed one reports DispensorReset. Neither is reported if
/// pre-setup never stored a system.
/// </summary>
public class FarmSeedingJobDispensor : JobDispensor<FarmSeedingJobMission>, IFarmJobDispensor
{
    private FarmJobSystem farmJobSystem;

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
    public void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem)
    {
        this.farmJobSystem = farmJobSystem;
        if (jobMissionPrefabs != null && jobMissionPrefabs.Length > 0)
        {
            FarmSeedingJobMission seedingJobMission = jobMissionPrefabs[0];
            if (seedingJobMission)
            {
                seedingJobMission.FarmSetup_PreJobStart();
            }
        }
    }
    public void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem)
    {

    }
    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        if (farmJobSystem)
        {
            farmJobSystem.DispensorFinished(this);
        }
    }
    public override void OnServerJobFailed(JobMission job)
    {
        base.OnServerJobFailed(job);

        if (farmJobSystem)
        {
            farmJobSystem.DispensorReset(this);
        }
    }
}
