using UnityEngine;

[System.Serializable]
public class WorldMissionWobblyIslandUFOEggData : WorldMissionSaveData
{
	public bool				bHandedRecipe;
}

public class WorldMissionWobblyIslandUFOEgg : WorldMission
{
	public void				HandRecipe()
	{
		if (data.bHandedRecipe)
			return;

		data.bHandedRecipe = true;
		SaveMission();
		CompleteMission();
	}

	public bool				HasHandedRecipe() => data.bHandedRecipe;
	public override WorldMissionSaveData GetSaveData() => data;
	public override bool	IsToDoSupport() => false;

	/// <summary>
	/// LoadMissionData overwrites this instance in place.
	/// </summary>
	private WorldMissionWobblyIslandUFOEggData	data = new();
}
