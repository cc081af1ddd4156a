/*
 * Save data for missions: a list of completed mission GUIDs and a list of per-mission data strings
 * keyed by GUID. PostLoad repairs loaded data by replacing null lists and dropping entries whose
 * GUID is empty. IsValid reports false while any such entry remains.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

[Serializable]
public class SaveActiveMissionData
{
	/// <summary>
	/// Guid.Empty marks an entry as bad: PostLoad removes it and IsValid rejects it.
	/// </summary>
	public Guid missionGuid;
	public string data;
}

[Serializable]
public class SaveMissionData : ISaveGame
{
	#region Members

	public List<Guid> missions_Completed = new List<Guid> ();
	public List<SaveActiveMissionData> missions_Data = new List<SaveActiveMissionData>();

	#endregion

	#region ISaveGame interface

	public void Default()
	{
	}

	public void PreSave()
	{
	}

	public void PostLoad()
	{
		if (missions_Completed == null)
		{
			missions_Completed = new List<Guid>();
		}

		if (missions_Data == null)
		{
			missions_Data = new List<SaveActiveMissionData>();
		}

		// Remove badly made data
		missions_Completed.RemoveAll(x => x == Guid.Empty);
		missions_Data.RemoveAll(x => x.missionGuid == Guid.Empty);
	}

	#endregion

	#region PublicFunctions
	/// <summary>
	/// The Contains check keeps each GUID in the list at most once, so completing a mission twice
	/// changes nothing, and Uncomplete removes that single entry.
	/// </summary>
	public void Complete (Guid missionGuid)
	{
		if (!missions_Completed.Contains (missionGuid)) {
			missions_Completed.Add (missionGuid);
		}
	}

	public void Uncomplete (Guid missionGuid)
	{
		missions_Completed.Remove (missionGuid);
	}

	public bool IsCompleted (Guid missionGuid)
	{
		return missions_Completed.Contains (missionGuid);
	}

	/// <summary>
	/// Works as get-or-create: an unknown GUID adds a new entry with null data, so even a plain
	/// lookup grows the list.
	/// </summary>
	public SaveActiveMissionData GetActiveMissionData (Guid missionGuid)
	{
		// Check if we have the active mission data and return it if so
		for (int i = 0; i < missions_Data.Count; i++)
		{
			if (missions_Data [i].missionGuid == missionGuid) {
				return missions_Data [i];
			}
		}

		// Create a new active mission data
		SaveActiveMissionData activeMissionData = new SaveActiveMissionData ();
		activeMissionData.missionGuid = missionGuid;

		// Add it to the list and return it
		missions_Data.Add (activeMissionData);

		return activeMissionData;
	}
	
	/// <summary>
	/// Null lists count as valid here; only an empty GUID makes the data invalid.
	/// </summary>
	public bool IsValid()
	{
		if(missions_Completed != null)
		{
			foreach (Guid guid in missions_Completed)
			{
				if(guid == Guid.Empty)
				{
					return false;
				}
			}
		}

		if(missions_Data != null)
		{
			foreach (SaveActiveMissionData data in missions_Data)
			{
				if(data.missionGuid == Guid.Empty)
				{
					return false;
				}
			}
		}

		return true;
	}
	#endregion
}
