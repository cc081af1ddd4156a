/*
 * Farm harvesting dispensor driven by a FarmJobSystem. Before a job starts, it hands its next
 * available mission prefab a list to fill with crops. After the job starts, it destroys those
 * crops over the network. Completion and failure both report DispensorFinished, and dispensing is
 * blocked while a job runs.
 */
using System.Collections.Generic;

public class FarmHarvestingJobDispensor : JobDispensor<FarmHarvestingJobMission>, IFarmJobDispensor
{
    /// <summary>
    /// Filled by the mission during pre-setup, then emptied in FarmSetup_PostJobStart once each
    /// crop is destroyed.
    /// </summary>
    private List<FarmCrop> spawnedCrops = new List<FarmCrop>();
    private FarmJobSystem farmJobSystem;

    public void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem)
    {
        this.farmJobSystem = farmJobSystem;
        if (jobMissionPrefabs != null && jobMissionPrefabs.Length > 0)
        {
            // Takes the next available prefab rather than simply index 0, which the plowing and
            // seeding dispensors use.
            FarmHarvestingJobMission harvestingMission = GetNextAvaliableJobPrefab(false);
            if (harvestingMission)
            {
                harvestingMission.FarmSetup_PreJobStart(this, spawnedCrops);
            }
        }
    }
    public void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem)
    {
        foreach (FarmCrop farmCrop in spawnedCrops)
        {
            farmCrop.networkObject.Destroy();
        }
        spawnedCrops.Clear();
    }
    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        if (farmJobSystem)
        {
            farmJobSystem.DispensorFinished(this);
        }
    }
    /// <summary>
    /// Failure also reports DispensorFinished here, whereas the plowing and seeding dispensors
    /// report DispensorReset.
    /// </summary>
    public override void OnServerJobFailed(JobMission job)
    {
        base.OnServerJobFailed(job);

        if (farmJobSystem)
        {
            farmJobSystem.DispensorFinished(this);
        }
    }
    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        // Stops this dispensor handing out another job until OnServerJobFinished re-enables it.
        SetServerAllowedDispenseJob(this, false);
    }
    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        SetServerAllowedDispenseJob(this, true);
    }
}
