/// <summary>
/// Decides whether a given WorldMission has met its requirements to start.
/// </summary>
public interface IWorldMissionHasMetRequirementsToStart
{
    bool HasMetRequirementsToStart(WorldMission mission);
}
