/*
 * A mission whose progress is a set of MissionUnspeakablePet flags, reported as one task after the
 * pet shop is seen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class WorldMissionWobblyIslandUnspeakablePetData : WorldMissionSaveData
{
	public MissionUnspeakablePet			completion;
}

public class WorldMissionWobblyIslandUnspeakablePet : WorldMission
{
	[SerializeField]
	private LocalizedString					taskComplete;

	/// <summary>
	/// Flags are combined bitwise. StartMissionIfNotAlready saves only when the mission had not
	/// started, so later flag changes are written on the next SaveMission call.
	/// </summary>
	public void			Set(MissionUnspeakablePet state, bool bCompleted)
	{
		if (IsCompleted(state) == bCompleted)
			return;

		if (bCompleted)
		{
			data.completion |= state;
		}
		else
		{
			data.completion &= ~state;
		}

		StartMissionIfNotAlready();
	}

	/// <summary>
	/// A multi-flag state counts as completed when any of its flags is set.
	/// </summary>
	public bool			IsCompleted(MissionUnspeakablePet state)
	{
		return (state & data.completion) != 0;
	}

	public override void	GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		base.GetMissionTasks(outMissionTasks);

		if (IsCompleted(MissionUnspeakablePet.SeenPetShop))
		{
			// The task's completion uses the parameterless IsCompleted, which is the
			// WorldMissionManager check rather than a flag.
			outMissionTasks.Add(new WorldMissionTask(taskComplete, false, IsCompleted()));
		}
	}

	public override WorldMissionSaveData	GetSaveData() => data;

	private WorldMissionWobblyIslandUnspeakablePetData	data = new();
}
