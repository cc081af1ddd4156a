/*
 * Describes one save slot and coordinates the files kept in its folder. The slot info itself
 * serializes only the last selected player, a timestamp and a screenshot. The per-player, mission,
 * stats and world data are non-serialized and are written and read as separate files through
 * SaveGameManager. SetSaveSlot must be called first, because Save and Load refuse to run while the
 * slot is -1. Loading is asynchronous: Load_Internal requests every file, counts outstanding
 * requests in loadRefCount, and CheckLoaded fires the queued callbacks once all of them have
 * returned.
 */
using System;
using UnityEngine;

[Serializable]
public class SaveSlotInfoData : ISaveGame
{
	/// <summary>
	/// Files go to SLOT_PATH + SAVE_SAVESLOT + slot + "/", so slot 2 gives /GameSaves/SaveSlot_2/.
	/// Player file names append i + 1, giving PlayerData_1 through PlayerData_4.
	/// </summary>
	public const string SLOT_PATH = "/GameSaves/";
	private const string SAVE_PLAYERDATA = "PlayerData_";
	public const string SAVE_SAVESLOT = "SaveSlot_";
	private const string SAVE_PLAYERSETTINGSDATA = "PlayerSettingsData_";
	private const string SAVE_MISSIONDATA = "MissionData";
	private const string SAVE_STATSDATA = "StatsData";
	private const string SAVE_WORLDDATA = "WorldData";

	#region Members

	/// <summary>
	/// Defaults to -1; GetPlayerPersistentData clamps it, so -1 reads slot 0.
	/// </summary>
	public int lastSelectedPlayerSlot = -1;
	public string dateTime;
	public byte[] smallImageData;

	/// <summary>
	/// Four entries, one per local player. PostLoad recreates these arrays when deserialization
	/// leaves them null.
	/// </summary>
	[NonSerialized]
	public SavePlayerPersistentData[] playerPersistentDatas = new SavePlayerPersistentData[4];
	[NonSerialized]
	public SavePlayerSettingsData[] playerSettingsData = new SavePlayerSettingsData[4];
	[NonSerialized]
	public SaveMissionData missionData;
	[NonSerialized]
	public SaveStatsData statsData;
	[NonSerialized]
	public SaveWorldData worldData;

	[NonSerialized]
	private bool bLoaded;
	[NonSerialized]
	private int loadRefCount;
	[NonSerialized]
	private Action<SaveSlotInfoData> onLoaded;

	#endregion

	#region ISaveGame interface

	public void Default()
	{
	}

	public void PreSave()
	{
		// Any exception is logged and swallowed, so a failed screenshot does not stop the save.
		// The timestamp uses the pattern dd-MM-yyyy hh:mm tt, a 12-hour clock with an AM/PM
		// designator.
		try
		{
			// Set data
			dateTime = DateTime.Now.ToString(@"dd-MM-yyyy hh:mm tt");

			// A screenshot is taken only when the first local player has a character and a
			// gameplay camera; otherwise smallImageData keeps its previous value.
			if(GameInstance.Instance)
			{
				PlayerController first = GameInstance.Instance.GetFirstLocalPlayerController();
				if(first && first.GetPlayerCharacter())
				{
					var gameplayCamera = first.GetGameplayCamera();
					if(gameplayCamera)
					{
						smallImageData = gameplayCamera.TakeSmallScreenShot();
					}
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogError (e);
		}
	}

	public void PostLoad()
	{
		// Ensure 4 player save datas
		if(playerPersistentDatas == null)
		{
			playerPersistentDatas = new SavePlayerPersistentData[4];
		}

		if(playerSettingsData == null)
		{
			playerSettingsData = new SavePlayerSettingsData[4];
		}
	}

	public bool IsValid()
	{
		return true;
	}

	public void Save_Internal()
	{
		// Each Save call returns true once its file is handed to SaveGameManager. Because of the
		// |=, the slot counts as saved if any single file was handed over, and the error is logged
		// only when none were.
		bool bSaveSucceed = false;

		// Players data
		for(int i = 0; i < playerPersistentDatas.Length; i++)
		{
			if(playerPersistentDatas[i] != null)
			{
				bSaveSucceed |= Save(playerPersistentDatas[i], SAVE_PLAYERDATA + (i + 1));
			}
		}

		for(int i = 0; i < playerSettingsData.Length; i++)
		{
			if(playerSettingsData[i] != null)
			{
				bSaveSucceed |= Save(playerSettingsData[i], SAVE_PLAYERSETTINGSDATA + (i + 1));
			}
		}

		// Null mission, stats or world data is still written, as a fresh default instance created
		// in Save.
		bSaveSucceed |= Save(missionData, SAVE_MISSIONDATA);
		bSaveSucceed |= Save(statsData, SAVE_STATSDATA);
		bSaveSucceed |= Save(worldData, SAVE_WORLDDATA);

		if(!bSaveSucceed)
		{
			Debug.LogError("Something went wrong with saving slot " + saveSlot);
			return;
		}
	}

	public void Load_Internal(Action<SaveSlotInfoData> onLoaded)
	{
		if(IsLoaded())
		{
			onLoaded?.Invoke(this);
			return;
		}

		// The callback is queued before anything else. If bLoaded is already set, the loads are in
		// flight and their completion will fire it, so no second batch is started.
		this.onLoaded += onLoaded;

		if(bLoaded)
		{
			return;
		}

		bool bLoadSucceed = false;

		// Players data
		for(int i = 0; i < playerPersistentDatas.Length; i++)
		{
			int index = i;
			// The loop copies i into index so that each closure writes its own array slot rather
			// than the final value of the loop variable.
			bLoadSucceed |= Load<SavePlayerPersistentData>((x) =>
			{
				playerPersistentDatas[index] = x;
			}, SAVE_PLAYERDATA + (i + 1));
		}

		for(int i = 0; i < playerSettingsData.Length; i++)
		{
			int index = i;
			bLoadSucceed |= Load<SavePlayerSettingsData>((x) =>
			{
				playerSettingsData[index] = x;
			}, SAVE_PLAYERSETTINGSDATA + (i + 1));
		}

		// Files we don't yet know if exists
		bLoadSucceed |= Load<SaveMissionData>((x) =>
		{
			missionData = x;
		}, SAVE_MISSIONDATA);

		bLoadSucceed |= Load<SaveStatsData>((x) =>
		{
			statsData = x;
		}, SAVE_STATSDATA);

		bLoadSucceed |= Load<SaveWorldData>((x) =>
		{
			worldData = x;
		}, SAVE_WORLDDATA);

		// bLoadSucceed is true if any request was issued. When none were, bLoaded stays false and
		// the queued callback is not invoked.
		if(!bLoadSucceed)
		{
			Debug.LogError("Something went wrong with loading slot " + saveSlot);
			return;
		}

		// bLoaded is set only after every request has been issued, so callbacks that return early
		// cannot trigger completion partway through the loop. The CheckLoaded call that follows
		// covers the case where every file had already returned.
		bLoaded = true;

		CheckLoaded();
	}
	#endregion

	#region Private Methods
	private bool Save<T>(T file, string fileName) where T : ISaveGame, new()
	{
		if(saveSlot == -1)
		{
			Debug.LogError("Save Slot not set");
			return false;
		}

		SaveGameManager saveGameManager = SaveGameManager.Instance;
		if(saveGameManager)
		{
			// Service will handle saving for us

			if(file == null)
			{
				file = new T();
			}

			saveGameManager.Save(file, fileName, SLOT_PATH + SAVE_SAVESLOT + saveSlot + "/", false);

			return true;
		}

		return false;
	}

	private bool Load<T>(Action<T> onLoadedFile, string fileName) where T : ISaveGame, new()
	{
		if(saveSlot == -1)
		{
			Debug.LogError("Save Slot not set");
			return false;
		}

		SaveGameManager saveGameManager = SaveGameManager.Instance;
		if(saveGameManager)
		{
			// The request is counted before it is made. The decrement is appended after
			// onLoadedFile, so the file's own assignment runs before CheckLoaded can report the
			// slot as loaded.
			loadRefCount++;
			
			onLoadedFile += (x) =>
			{
				loadRefCount--;
				CheckLoaded();
			};

			// Service will handle loading for us
			saveGameManager.Load(onLoadedFile, fileName, SLOT_PATH + SAVE_SAVESLOT + saveSlot + "/", false, true);
			
			return true;
		}

		return false;
	}

	private void CheckLoaded()
	{
		// Clearing onLoaded after invoking it makes each queued callback fire only once.
		if(bLoaded && loadRefCount == 0)
		{
			onLoaded?.Invoke(this);
			onLoaded = null;
		}
	}

	public SavePlayerPersistentData GetLastSelectedPlayerPersistentData()
	{
		return GetPlayerPersistentData(lastSelectedPlayerSlot);
	}

	public SavePlayerPersistentData GetPlayerPersistentData(int slotIndex)
	{
		if(!IsLoaded())
		{
			Debug.LogError ("Not loaded");
			return null;
		}

		// Clamp maps an out-of-range index to the nearest slot, so 7 reads slot 3, whereas
		// GetPlayerSettingsData rejects such an index and returns null.
		int index = Mathf.Clamp(slotIndex, 0, playerPersistentDatas.Length - 1);
		return playerPersistentDatas[index];
	}

	public SavePlayerSettingsData GetPlayerSettingsData(int slotIndex)
	{
		if (!IsLoaded ()) {
			Debug.LogError ("Not loaded");
			return null;
		}

		if (slotIndex >= 0 && slotIndex < playerSettingsData.Length)
		{
			return playerSettingsData [slotIndex];
		}
		else {
			Debug.LogError ("Slot out of range " + slotIndex);
		}

		return null;
	}

	public bool IsLoaded()
	{
		return bLoaded && loadRefCount == 0;
	}

	public void SetSaveSlot(int saveSlot)
	{
		this.saveSlot = saveSlot;
	}

	public int GetSaveSlot()
	{
		return saveSlot;
	}

	#endregion

	/// <summary>
	/// -1 means unset, and Save and Load check for it. The field is non-serialized, so it must be
	/// set again after deserialization.
	/// </summary>
	[NonSerialized]
	private int saveSlot = -1;
}
