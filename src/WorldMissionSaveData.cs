/*
 * Serializable base for mission save data, with task and info types that fall back to "Not Set"
 * when their localized text is empty.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class WorldMissionSaveData : ISerializationCallbackReceiver
{
	public bool								bMissionStarted;

	public virtual void						OnAfterDeserialize() {}
	public virtual void						OnBeforeSerialize() {}

	/// <summary>
	/// Mask of players which the todo is 'active'. Bits correspond to player indexes.
	/// </summary>
	public int playersMissionTodoActiveMask = 0x7FFFFFFF; // Default to MAX int, I guess.
}

public class WorldMissionTask
{
	/// <summary>
	/// Arguments are passed to GetLocalizedString to format the task text.
	/// </summary>
	public WorldMissionTask(LocalizedString taskText, bool bTaskHeading, bool bTaskComplete = false, params object[] arguments)
	{
		this.taskText		= taskText;
		this.arguments		= arguments;
		this.bTaskComplete	= bTaskComplete;
		this.bTaskHeading	= bTaskHeading;
	}

	public string 			GetTaskText()			=> taskText.IsEmpty ? "Not Set" : taskText.GetLocalizedString(arguments);
	public bool				IsTaskCompleted()		=> bTaskComplete;
	public bool				IsTaskHeading()			=> bTaskHeading;

	private LocalizedString	taskText;
	private object[]		arguments;
	private bool			bTaskHeading;
	private bool			bTaskComplete;
}

/// <summary>
/// Title and description are set in the inspector.
/// </summary>
[Serializable]
public class WorldMissionInfo
{
	[SerializeField]
	private LocalizedString	missionTitle;
	[SerializeField]
	private LocalizedString	missionDescription;

	public string			GetMissionTitle()		=> missionTitle.IsEmpty ? "Not Set" : missionTitle.GetLocalizedString();
	public string			GetMissionDescription()	=> missionDescription.IsEmpty ? "Not Set" : missionDescription.GetLocalizedString();
}
