/*
 * Stores world state per scene, namely time of day and a weather index, as a list keyed by
 * LoadScene. Get, get-or-add and set operations each search this list linearly.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

[Serializable]
public class SaveWorldDataScene
{
	public LoadScene loadScene;
	public float timeOfDay;
	public int weatherIndex;
}

[Serializable]
public class SaveWorldData : ISaveGame
{
	#region Members

	[SerializeField]
	private List<SaveWorldDataScene> dataScenes = new List<SaveWorldDataScene>();

	#endregion

	#region ISaveGame interface

	public void Default()
	{
	}
	
	public bool IsValid()
	{
		return true;
	}
	
	public void PostLoad()
	{
	}

	public void PreSave()
	{
	}

	#endregion

	#region Public Functions

	/// <summary>
	/// Scans the whole list without breaking, so if a scene appears twice the last match is
	/// returned; when the scene is absent a new entry is appended. Returns true only when the scene
	/// already existed.
	/// </summary>
	public bool GetOrAddWorldData (LoadScene loadScene, out SaveWorldDataScene saveWorld)
	{
		bool found = false;
		saveWorld = null;

		for (int i = 0; i < dataScenes.Count; i++)
		{
			if (dataScenes[i].loadScene == loadScene) {
				saveWorld = dataScenes[i];
				found = true;
			}
		}

		if (!found)
		{
			saveWorld = new SaveWorldDataScene ();
			saveWorld.loadScene = loadScene;

			dataScenes.Add (saveWorld);
		}

		return found;
	}

	/// <summary>
	/// First overwrites saveWorld.loadScene with the given scene, which alters the caller's object.
	/// It then replaces the first matching entry or appends a new one.
	/// </summary>
	public void SetWorldData (LoadScene loadScene, SaveWorldDataScene saveWorld)
	{
		saveWorld.loadScene = loadScene;

		for (int i = 0; i < dataScenes.Count; i++)
		{
			if (dataScenes[i].loadScene == loadScene)
			{
				dataScenes [i] = saveWorld;
				return;
			}
		}

		dataScenes.Add (saveWorld);
	}

	/// <summary>
	/// Unlike GetOrAddWorldData, this never adds an entry; it returns the first match or null.
	/// </summary>
	public SaveWorldDataScene GetWorldData (LoadScene loadScene)
	{
		for (int i = 0; i < dataScenes.Count; i++)
		{
			if (dataScenes[i].loadScene == loadScene) {
				return dataScenes[i];
			}
		}

		return null;
	}

	#endregion
}
