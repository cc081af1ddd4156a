/*
 * Runs a data-driven mission whose progress is held in integer variables keyed by GUID strings.
 * Setting, incrementing or decrementing a variable updates WorldMissionCommonData and notifies any
 * listeners registered for that key. It then either saves the mission or runs the mission check
 * directly. The check shows or hides groups of show-GUID components according to their
 * requirements, refreshes the minimap icons, and completes the mission once every requirement set
 * is met by the stored variables. The save data works from a dictionary at runtime, copies it into
 * a serializable list before serialization, and rebuilds it after deserialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Pairs a requirement list with the show-GUID components it controls; the owning mission calls
/// Check on each mission check, then SetVisible and GetGuids or ContainsGuids depending on the
/// result.
/// </summary>
[System.Serializable]
public class WorldMissionCommonMissionShowGUID
{
	public MissionCommonComponentRequirement[] requirements;
	public MissionShowGUID[] missionShowGUIDs;

	public bool Check()
	{
		// A null or empty requirement array counts as met.
		bool bRequirementsMet = true;
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; ++i)
			{
				// Combines the results with &= instead of returning early, so IsRequirementsMet is
				// called on every requirement even after one fails.
				bRequirementsMet &= requirements[i].IsRequirementsMet();
			}
		}

		return bRequirementsMet;
	}

	public void SetVisible(bool bVisible)
	{
		if (missionShowGUIDs != null)
		{
			for (int i = 0; i < missionShowGUIDs.Length; ++i)
			{
				// Unity's implicit bool skips unassigned or destroyed entries.
				if (missionShowGUIDs[i])
				{
					missionShowGUIDs[i].SetVisible(this, bVisible);
				}
			}
		}
	}

	/// <summary>
	/// Adds into the caller's set without clearing it, so calls for several groups accumulate, and
	/// a GUID listed twice is stored once.
	/// </summary>
	public void GetGuids(HashSet<Guid> outGuids)
	{
		if (missionShowGUIDs != null)
		{
			for (int i = 0; i < missionShowGUIDs.Length; ++i)
			{
				if (missionShowGUIDs[i])
				{
					Guid[] guids = missionShowGUIDs[i].GetGuids();
					if (guids != null)
					{
						foreach (Guid guid in guids)
						{
							outGuids.Add(guid);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns true at the first GUID of any component found in shownGuids, and false when there
	/// are no components or none match.
	/// </summary>
	public bool ContainsGuids(HashSet<Guid> shownGuids)
	{
		if (missionShowGUIDs != null)
		{
			for (int i = 0; i < missionShowGUIDs.Length; ++i)
			{
				if (missionShowGUIDs[i])
				{
					Guid[] guids = missionShowGUIDs[i].GetGuids();
					if (guids != null)
					{
						foreach (Guid guid in guids)
						{
							if (shownGuids.Contains(guid))
							{
								return true;
							}
						}
					}
				}
			}
		}

		return false;
	}
}

/// <summary>
/// One serialized key/value entry; Unity cannot serialize a Dictionary, so WorldMissionCommonData
/// stores its values as a list of these.
/// </summary>
[Serializable]
public class MissionCommonSaveValue
{
	public string guid;
	public int value;

	public MissionCommonSaveValue(string guid, int value)
	{
		this.guid = guid;
		this.value = value;
	}
}

[Serializable]
public class WorldMissionCommonData : WorldMissionSaveData
{
	/// <summary>
	/// Only the serialized mirror of commonValuesDic, which is the runtime store; the two are
	/// synced in OnBeforeSerialize and OnAfterDeserialize.
	/// </summary>
	[SerializeField]
	private List<MissionCommonSaveValue> commonValues = new List<MissionCommonSaveValue>();

	private Dictionary<string, int> commonValuesDic = new Dictionary<string, int>();

	/// <summary>
	/// A new key starts at 1, and each later call adds 1.
	/// </summary>
	public void Add(string guid)
	{
		if (commonValuesDic.ContainsKey(guid))
		{
			commonValuesDic[guid]++;
		}
		else
		{
			commonValuesDic.Add(guid, 1);
		}
	}

	/// <summary>
	/// A missing key is treated as starting from 0, so AddVariable on an unseen key with -1 stores
	/// -1.
	/// </summary>
	public void AddVariable(string guid, int valueToAdd)
	{
		if (commonValuesDic.ContainsKey(guid))
		{
			commonValuesDic[guid] += valueToAdd;
		}
		else
		{
			commonValuesDic.Add(guid, valueToAdd);
		}
	}

	/// <summary>
	/// Returns false only when the key already holds this exact value; a new key always returns
	/// true, even for 0.
	/// </summary>
	public bool SetVariable(string guid, int value)
	{
		if (commonValuesDic.ContainsKey(guid))
		{
			if (commonValuesDic[guid] == value)
			{
				return false;
			}
			commonValuesDic[guid] = value;
		}
		else
		{
			commonValuesDic.Add(guid, value);
		}
		return true;
	}

	/// <summary>
	/// An unset key reads as 0, the same as a stored 0; use HasVariableBeenSet to tell them apart.
	/// </summary>
	public int GetVariable(string guid)
	{
		if (commonValuesDic.ContainsKey(guid))
		{
			return commonValuesDic[guid];
		}
		return 0;
	}

	public bool HasVariableBeenSet(string guid)
	{
		return commonValuesDic.ContainsKey(guid);
	}

	public override void OnAfterDeserialize()
	{
		base.OnAfterDeserialize();

		// Clears first so values from an earlier load do not survive; if the list holds duplicate
		// keys, the first entry wins.
		commonValuesDic.Clear();

		foreach (var savedValue in commonValues)
		{
			if (!commonValuesDic.ContainsKey(savedValue.guid))
			{
				commonValuesDic.Add(savedValue.guid, savedValue.value);
			}
		}
	}

	public override void OnBeforeSerialize()
	{
		base.OnBeforeSerialize();

		// Rebuilds the list from scratch so that it matches the dictionary exactly.
		commonValues.Clear();

		foreach (var pair in commonValuesDic)
		{
			commonValues.Add(new MissionCommonSaveValue(pair.Key, pair.Value));
		}
	}

	/// <summary>
	/// Yields boxed KeyValuePair&lt;string, int&gt; entries from the dictionary.
	/// </summary>
	public IEnumerator GetVariablesEnumerator()
	{
		return commonValuesDic.GetEnumerator();
	}
}

/// <summary>
/// A set of sub-requirements that is complete only when each one reports complete against the
/// mission data.
/// </summary>
[Serializable]
public class WorldMissionCommonRequirements
{
	public string notes;
	public WorldMissionCommonRequirementData[] subRequirements;

	/// <summary>
	/// Stops at the first incomplete sub-requirement; an empty array counts as complete.
	/// </summary>
	public bool IsComplete(WorldMissionCommonData data)
	{
		for (int i = 0; i < subRequirements.Length; i++)
		{
			if (!subRequirements[i].IsComplete(data))
			{
				return false;
			}
		}
		return true;
	}
}

/// <summary>
/// Defines one variable in the inspector; the guid string is the persisted form and _guid holds its
/// parsed value.
/// </summary>
[Serializable]
public class WorldMissionCommonVariable : ISerializationCallbackReceiver
{
	public string name;

	[HawkReadOnlyAttribute]
	public string guid;

	private System.Guid _guid;

	public void OnAfterDeserialize()
	{
		// A malformed string leaves _guid unparsed; OnValidate will then replace the string.
		Guid.TryParse(guid, out _guid);
	}

	public void OnBeforeSerialize()
	{
	}

	public void OnValidate()
	{
		Guid parsedGuid;
		// Keeps a guid string that parses, and generates a new one only when it is missing or
		// malformed.
		if (string.IsNullOrEmpty(guid) || !Guid.TryParse(guid, out parsedGuid))
		{
			GenerateNewId();
		}
	}

	/// <summary>
	/// Sets both the parsed value and the string form so they stay consistent.
	/// </summary>
	public void GenerateNewId()
	{
		_guid = Guid.NewGuid();
		guid = _guid.ToString();
	}

	public Guid GetGuid()
	{
		return _guid;
	}
}

public class WorldMissionCommon : WorldMission
{
	/// <summary>
	/// Receives the mission, the variable key and the variable's value after the change.
	/// </summary>
	public delegate void OnMissionCommonVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue);

	[SerializeField]
	private bool bShowOnToDo = true;

	[SerializeField]
	private WorldMissionCommonVariable[] variables;

	[Tooltip("Requirements for completing the mission")]
	[SerializeField]
	private WorldMissionCommonRequirements[] missionRequirements;

	[SerializeField]
	private WorldMissionCommonMissionShowGUID[] showMissionGUIDs;

	[SerializeField]
	private WorldMissionCommonTask[] missionTasks;

	[SerializeField]
	private WorldMissionCommonMissionMinimapIcon[] missionMinimapIcons;

	private WorldMissionCommonData data = new WorldMissionCommonData();

	/// <summary>
	/// Maps each variable GUID string to its listeners; a key is dropped when its last listener is
	/// removed.
	/// </summary>
	private Dictionary<string, List<OnMissionCommonVariableChanged>> variableChangeCallbacks = new Dictionary<string, List<OnMissionCommonVariableChanged>>();

	/// <summary>
	/// Set by every variable write and read in OnSaveMission to start the mission.
	/// </summary>
	private bool bHasAVariableChanged = false;

	/// <summary>
	/// Static, so it is shared by every WorldMissionCommon instance; it is cleared at the start of
	/// each UpdateShowMissionGUIDs.
	/// </summary>
	static HashSet<Guid> ShowingGUIDCache = new HashSet<Guid>();

	protected override void OnValidate()
	{
		base.OnValidate();

		if (variables != null)
		{
			Dictionary<Guid, WorldMissionCommonVariable> foundGUIDs = new Dictionary<Guid, WorldMissionCommonVariable>();

			for (int i = 0; i < variables.Length; i++)
			{
				variables[i].OnValidate();

				// Checked before the Add below so that a duplicate gets a new GUID instead of
				// making Dictionary.Add throw.
				if (foundGUIDs.ContainsKey(variables[i].GetGuid()))
				{
					// GUID clash, recreate the guid
					variables[i].GenerateNewId();
				}
				foundGUIDs.Add(variables[i].GetGuid(), variables[i]);
			}
		}
	}

	protected override void Awake()
	{
		base.Awake();

		if (missionMinimapIcons != null)
		{
			for (int i = 0; i < missionMinimapIcons.Length; i++)
			{
				// Passes true here, while UpdateMinimapIcons passes false on later checks.
				missionMinimapIcons[i].Check(true);
			}
		}
	}

	protected override void SetupDevMenu()
	{
		base.SetupDevMenu();
	}

	protected override void OnMissionCheck()
	{
		base.OnMissionCheck();

		// Visibility and icons are refreshed before the completion test.
		UpdateShowMissionGUIDs();
		UpdateMinimapIcons();

		CheckMissionComplete();
	}

	private void UpdateMinimapIcons()
	{
		if (missionMinimapIcons != null)
		{
			for (int i = 0; i < missionMinimapIcons.Length; ++i)
			{
				missionMinimapIcons[i].Check(false);
			}
		}
	}

	/// <summary>
	/// A met group records its GUIDs in the cache, and an unmet group hides its components only if
	/// none of its GUIDs is already cached. For example, if A is met and B is unmet and both use
	/// GUID g, A shows g and B leaves it visible. If B comes first, it hides g and A then shows it
	/// again, so g still ends up visible.
	/// </summary>
	private void UpdateShowMissionGUIDs()
	{
		ShowingGUIDCache.Clear();

		if (showMissionGUIDs != null)
		{
			for (int i = 0; i < showMissionGUIDs.Length; ++i)
			{
				if (showMissionGUIDs[i].Check())
				{
					// Requirement met, show this group of GUIDs
					showMissionGUIDs[i].SetVisible(true);
					showMissionGUIDs[i].GetGuids(ShowingGUIDCache);
				}
				else if (!showMissionGUIDs[i].ContainsGuids(ShowingGUIDCache))
				{
					// Make sure no other group is showing the GUIDs before hiding them
					showMissionGUIDs[i].SetVisible(false);
				}
			}
		}
	}

	private void CheckMissionComplete()
	{
		// Returns at the first incomplete set, so the mission completes only when all sets pass.
		for (int i = 0; i < missionRequirements.Length; i++)
		{
			if(!missionRequirements[i].IsComplete(data))
			{
				return;
			}
		}

		CompleteMission();
	}

	public void SetVariable(string variableGUID, int value, bool bSave = true)
	{
		// Does nothing when the value is unchanged. bSave chooses between saving the mission and
		// running OnMissionCheck directly.
		if (data.SetVariable(variableGUID, value))
		{
			bHasAVariableChanged = true;

			InvokeVariableChangedCallback(variableGUID);

			if (bSave)
			{
				SaveMission();
			}
			else
			{
				OnMissionCheck();
			}
		}
	}

	public int GetVariable(string variableGUIDStr)
	{
		return data.GetVariable(variableGUIDStr);
	}

	public bool HasVariableBeenSet(string variableGUIDStr)
	{
		return data.HasVariableBeenSet(variableGUIDStr);
	}

	/// <summary>
	/// Unlike SetVariable, this always counts as a change, since the value always moves by one.
	/// </summary>
	public void IncrementValue(string variableGUID, bool bSave = true)
	{
		bHasAVariableChanged = true;

		data.AddVariable(variableGUID, 1);

		InvokeVariableChangedCallback(variableGUID);

		if (bSave)
		{
			SaveMission();
		}
		else
		{
			OnMissionCheck();
		}
	}

	public void DecrementValue(string variableGUID, bool bSave = true)
	{
		bHasAVariableChanged = true;
		
		data.AddVariable(variableGUID, -1);

		InvokeVariableChangedCallback(variableGUID);

		if (bSave)
		{
			SaveMission();
		}
		else
		{
			OnMissionCheck();
		}
	}

	protected override void OnSaveMission()
	{
		base.OnSaveMission();

		// The first save after any variable write makes sure the mission has been started.
		if (bHasAVariableChanged)
		{
			StartMissionIfNotAlready(true);
		}
	}

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);

		// Only on the first completion: it re-sends current values to every listened key, then
		// re-runs the mission check.
		if (!bPreviousCompleted)
		{
			InvokeAllVariableChangedCallback();

			OnMissionCheck();
		}
	}

	private void InvokeVariableChangedCallback(string variableGUID)
	{
		List<OnMissionCommonVariableChanged> listeners;
		if (variableChangeCallbacks.TryGetValue(variableGUID, out listeners))
		{
			// Reads the value once, so every listener in the loop receives the same number.
			int valueForGUID = GetVariable(variableGUID);
			for (int i = 0; i < listeners.Count; i++)
			{
				listeners[i].Invoke(this, variableGUID, valueForGUID);
			}
		}
	}

	private void InvokeAllVariableChangedCallback()
	{
		foreach (var kvp in variableChangeCallbacks)
		{
			InvokeVariableChangedCallback(kvp.Key);
		}
	}

	/// <summary>
	/// Adding the same callback twice makes it fire twice. With bInvokeCurrentValueCallback set, it
	/// is called at once with the current value, which is 0 if the variable is unset.
	/// </summary>
	public void AddVariableChangedCallback(string variableGUID, OnMissionCommonVariableChanged callback, bool bInvokeCurrentValueCallback = false)
	{
		if (variableChangeCallbacks.TryGetValue(variableGUID, out List<OnMissionCommonVariableChanged> listeners))
		{
			listeners.Add(callback);
		}
		else
		{
			variableChangeCallbacks.Add(variableGUID, new List<OnMissionCommonVariableChanged>() { callback });
		}

		if (bInvokeCurrentValueCallback)
		{
			int valueForGUID = GetVariable(variableGUID);

			callback?.Invoke(this, variableGUID, valueForGUID);
		}
	}

	public void RemoveVariableChangedCallback(string variableGUID, OnMissionCommonVariableChanged callback)
	{
		if (variableChangeCallbacks.TryGetValue(variableGUID, out List<OnMissionCommonVariableChanged> listeners))
		{
			// Removes one occurrence of the callback.
			if (listeners.Remove(callback))
			{
				if (listeners.Count == 0)
				{
					variableChangeCallbacks.Remove(variableGUID);
				}
			}
		}
	}

    public override WorldMissionSaveData GetSaveData()
    {
		return data;
	}

	public WorldMissionCommonData GetCommonData()
	{
		return data;
	}

	public IEnumerator GetVariablesEnumerator()
	{
		return data.GetVariablesEnumerator();
	}

	public override bool IsToDoSupport()
    {
        return base.IsToDoSupport() && bShowOnToDo;
    }

    /// <summary>
    /// Appends to the caller's list without clearing it, and skips tasks that come back null.
    /// </summary>
    public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		if (missionTasks != null)
		{
			for (int i = 0; i < missionTasks.Length; i++)
			{
				WorldMissionTask missionTask = missionTasks[i].GetMissionTask();
				if (missionTask != null)
				{
					outMissionTasks.Add(missionTask);
				}
			}
		}
	}
}
