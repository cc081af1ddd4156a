/*
 * Spawns a configured set of prefabs once every required artifact is found, and destroys them when
 * that condition is lost or the mission is cleared. OnComplete from the base class drives
 * spawning, and spawnedInstances is the only record of what must later be destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[System.Serializable]
public class MuseumGameObjectSpawn
{
	public GameObject prefab;

	public Transform spawnTransform;
}

public class MissionMuseumSpawnOnFound : MissionMuseumRequiredBase
{
	protected override void OnComplete(bool bComplete, bool bPreviouslyCompleted)
	{
		if (bComplete)
		{
			// Spawns only when nothing is alive, so repeated completion reports add no duplicates.
			if (this.spawnedInstances.Count == 0)
			{
				for (int i = 0; i < this.objectSpawns.Length; i++)
				{
					if (this.objectSpawns[i].prefab)
					{
						GameObject spawnedInstance = Object.Instantiate<GameObject>(this.objectSpawns[i].prefab, this.objectSpawns[i].spawnTransform);
						this.spawnedInstances.Add(spawnedInstance);
					}
				}
				return;
			}
		}
		else
		{
			for (int j = 0; j < this.spawnedInstances.Count; j++)
			{
				if (this.spawnedInstances[j])
				{
					Object.Destroy(this.spawnedInstances[j]);
				}
			}
			this.spawnedInstances.Clear();
		}
	}

	protected override void MuseumMissionClearUp()
	{
		// This also runs when a new mission starts. The base then calls Check, which spawns again
		// if the new mission already has every artifact.
		base.MuseumMissionClearUp();
		for (int i = 0; i < this.spawnedInstances.Count; i++)
		{
			if (this.spawnedInstances[i])
			{
				Object.Destroy(this.spawnedInstances[i]);
			}
		}
		this.spawnedInstances.Clear();
		this.museumMission = null;
	}

	[SerializeField]
	private MuseumGameObjectSpawn[] objectSpawns;

	private List<GameObject> spawnedInstances = new List<GameObject>();
}
