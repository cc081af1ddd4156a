/*
 * Extends the base component's client completion handling by unlocking the serialized achievement
 * for the player who completed the job.
 */
using UnityEngine;
public class JobMissionAchievement : JobMissionComponent
{
	[Tooltip("The achievement when completed the job")]
	[SerializeField]
	private WobblyAchievement completeAchievement;

	protected override void OnClientJobCompleted(PlayerController playerController)
	{
		base.OnClientJobCompleted(playerController);

		AchievementManager.Instance.UnlockAchievement(completeAchievement, playerController);
	}
}
