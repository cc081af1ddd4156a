/*
 * On every completion of the owning mission, unlocks the serialized achievement for each local
 * player, whether or not the mission was completed before.
 */
using UnityEngine;

public class WorldMissionAchievement : WorldMissionComponent
{
    [SerializeField] private WobblyAchievement achievement;

    protected override void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        base.OnMissionCompleted(worldMission, bPreviousCompleted);

        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers((playerController) => 
        {
            AchievementManager.Instance.UnlockAchievement(achievement, playerController);
        });
    }
}
