/// <summary>
/// Defines the contract for job givers. StartJob begins a job either for one player or, from a
/// given prefab, for several players, and hands the created JobMission to a callback. Separate
/// server and client hooks report start, completion, failure and finish, with the client hooks
/// naming the player. GetAllJobMissions lists every job the giver offers.
/// </summary>
public interface IJobDispensor
{
    void StartJob(PlayerController playerController, System.Action<JobMission> onStarted);
    void StartJob(JobMission jobMissionPrefab, System.Action<JobMission> onStarted, params PlayerController[] players);

    void OnServerJobStarted(JobMission job);
    void OnServerJobCompleted(JobMission job);
    void OnServerJobFailed(JobMission job);
    void OnServerJobFinished(JobMission job);

    void OnClientJobCompleted(JobMission job, PlayerController playerController);
    void OnClientJobFinished(JobMission job, PlayerController playerController);
    void OnClientJobFailed(JobMission job, PlayerController playerController);
    void OnClientJobStarted(JobMission job, PlayerController playerController);

    JobMission[] GetAllJobMissions();
}
