using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(WorldMissionRequirement))]
public abstract class WorldMission : MonoBehaviour
{
	public delegate void		OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted);
	public delegate void		OnMissionPlayersTodoMaskUpdated(WorldMission worldMission, int playersMissionTodoActiveMask);
	public delegate void		OnMissionStarted(WorldMission worldMission);

	public OnMissionStarted					onMissionStarted;
	public OnMissionCompleted				onMissionCompleted;
	public OnMissionPlayersTodoMaskUpdated	onMissionPlayersTodoMaskUpdated;

	public HawkFuncBool<WorldMission> hasMetRequirementsToStart = new();

	[SerializeField]
	private WorldMissionCategory			missionCategory;
	[SerializeField]
	private WorldMissionInfo				missionInfo;

	private GUIDComponent					guidComponent;
	private bool							tryGetGuidComponent;

	private WorldMissionRequirement			missionRequirement;

	/// <summary>
	/// Stays null until LoadMissionData finds an entry for this mission's GUID, and while null
	/// SaveMission returns at once.
	/// </summary>
	private SaveActiveMissionData			saveActiveMissionData;

	/// <summary>
	/// Keyed by title; AddDevComplete uses Dictionary.Add, which throws on a duplicate title.
	/// </summary>
	private readonly Dictionary<string, Action>	devCompletes = new();

	/// <summary>
	/// Saving is blocked while this list is non-empty; Remove drops one occurrence, so a handle
	/// added twice must be removed twice.
	/// </summary>
	private readonly List<object>			stopSavingHandles = new();

	private Coroutine						attemptSaveCoroutine;

	public abstract WorldMissionSaveData	GetSaveData();

	protected virtual void Awake()
	{
		// Passing true includes inactive children, so hidden mission icons are also clamped to the
		// minimap edge.
		MinimapIcon[] minimapIcons = GetComponentsInChildren<MinimapIcon>(true);
		foreach (MinimapIcon minimapIcon in minimapIcons)
		{
			if (minimapIcon.GetMinimapCategory() == MinimapCategory.Mission)
			{
				minimapIcon.SetClampToMinimap(true);
			}
		}
	}

	protected virtual void	Start()
	{
		
	}

	protected virtual void		SetupDevMenu()
	{

	}

	protected virtual void		OnEnable()
	{
		SaveGameManager.onPreSave += OnPreSave;

		UnitySingleton<GameInstance>.Instance.onAssignedPlayerController += OnAssignedPlayerController;
	}

	protected virtual void		OnDisable()
	{
		SaveGameManager.onPreSave -= OnPreSave;

		UnitySingleton<GameInstance>.Instance.onAssignedPlayerController -= OnAssignedPlayerController;

		// Flushes state here because after unsubscribing this component no longer receives
		// pre-save callbacks.
		SaveMission();
	}

	protected virtual void		OnValidate()
	{

	}


	private void				OnPreSave()
	{
		SaveMission();
	}

	protected virtual void		OnStartMission()										{}
	protected virtual void		OnMissionDataLoaded(object data)
	{
		WorldMissionSaveData missionData = GetSaveData();

		if (missionData != null)
		{
			OnPlayersMissionTodoActiveMaskChanged(missionData.playersMissionTodoActiveMask);
		}
	}
	protected virtual void		OnCompleteMission(bool bPreviousCompleted)				{}

	private void				DisplayCompletedPrompt()
	{
		foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
		{
			if (playerController && playerController.IsLocal())
			{
				PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
				if (playerControllerUnlocker)
				{
					playerControllerUnlocker.PromptMissionCompleted(this);
				}
			}
		}
	}

	public void				StartMissionIfNotAlready(bool bPromptPlayer = true)
	{
		WorldMissionSaveData missionData = GetSaveData();
		if (missionData != null)
		{
			if (!missionData.bMissionStarted)
			{
				bool bPrompting	= false;

				if (bPromptPlayer && IsToDoSupport())
				{
					foreach (PlayerController playerController in UnitySingleton<GameInstance>.Instance.GetPlayerControllers())
					{
						if (playerController && playerController.IsLocal())
						{
							PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
							if (playerControllerUnlocker)
							{
								playerControllerUnlocker.PromptMissionStarted(this);
								bPrompting = true;
							}
						}
					}
				}
				else
				{
					bPrompting = true;
				}

				if (bPrompting)
				{
					missionData.bMissionStarted = true;

					SaveMission();
				}
			}
		}
		else
		{
			Debug.LogError("Can't start mission as we have no way to save it!");
		}
	}

	protected virtual void		OnMissionCheck()
	{
	}

	protected virtual void		OnDestroy()
	{

	}

	/// <summary>
	/// Data is loaded before OnStartMission so overrides see the restored state.
	/// </summary>
	public void				StartMission()
	{
		LoadMissionData();

		OnStartMission();

		onMissionStarted?.Invoke(this);
	}

	/// <summary>
	/// The cached entry is replaced only when the save manager returns mission data. An empty JSON
	/// string leaves the save object at its defaults and skips OnMissionDataLoaded; exceptions are
	/// logged with the object name, and OnMissionCheck runs in every case.
	/// </summary>
	public void				LoadMissionData()
	{
		SaveMissionData saveMissionData = SaveGameManager.Instance.GetSaveMissionData();
		if (saveMissionData != null)
			saveActiveMissionData = saveMissionData.GetActiveMissionData(GetGuid());

		if (saveActiveMissionData != null)
		{
			try
			{
				object data = GetSaveData();
				if ((string.IsNullOrEmpty(saveActiveMissionData.data) == false) && data != null)
				{
					// FromJsonOverwrite fills the existing object, so a subclass's reference to
					// its data field stays valid.
					JsonUtility.FromJsonOverwrite(saveActiveMissionData.data, data);

					if (data != null)
					{
						OnMissionDataLoaded(data);
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogError(name + " " + e);
			}
		}

		OnMissionCheck();
	}

	/// <summary>
	/// An already completed mission returns early unless bPreviousCompleted is true. With
	/// bPreviousCompleted true, no completion prompt is shown, but the mission is still marked
	/// started and the event and hook receive true.
	/// </summary>
	public void				CompleteMission(bool bPreviousCompleted = false)
	{
		if (IsCompleted() && !bPreviousCompleted)
			return;

		bool bIsMission = IsToDoSupport();

		if (!bPreviousCompleted && bIsMission)
		{
			DisplayCompletedPrompt();
		}

		if (bIsMission)
		{
			// Passing false keeps completion from also showing a start prompt while still setting
			// and saving the started flag.
			StartMissionIfNotAlready(false);
		}

		onMissionCompleted?.Invoke(this, bPreviousCompleted);

		OnCompleteMission(bPreviousCompleted);
	}

	protected void			SaveMission()
	{
		// If this is null, mission script was never started and nothing has been loaded or saved.
		if (saveActiveMissionData == null)
			return;

		// If we're currently inhibiting saving, skip this save, we'll ask again later.
		if (IsSavingAllowed() == false)
			return;

		try
		{
			// OnSaveMission and OnMissionCheck still run if serialization throws, but not after
			// either early return above.
			object data = GetSaveData();

			if (data != null)
			{
				saveActiveMissionData.data = JsonUtility.ToJson(data);
			}
		}
		catch (Exception e)
		{
			Debug.LogError(name + " " + e);
		}

		OnSaveMission();
		OnMissionCheck();
	}

	protected virtual void	OnSaveMission() {}

	/// <summary>
	/// Every child icon, active or not and of any category, receives the mask cast to
	/// PlayerVisibility.
	/// </summary>
	protected virtual void		OnPlayersMissionTodoActiveMaskChanged(int playersMissionTodoActiveMask)
	{
		MinimapIcon[] minimapIcons = GetComponentsInChildren<MinimapIcon>(true);
		foreach (MinimapIcon minimapIcon in minimapIcons)
		{
			minimapIcon.SetVisibility((PlayerVisibility)playersMissionTodoActiveMask);
		}
	}

	/// <summary>
	/// One list is shared by all instances. The flag guards re-entry: if a requirement checks any
	/// mission's requirements during the loop, that nested call logs an error and returns false.
	/// </summary>
	private static List<IWorldMissionHasMetRequirementsToStart> StaticRequirements = new();
	private static bool			bStaticRequirementsInUse;

	private void				OnAssignedPlayerController(PlayerController playerController)
	{
		OnMissionCheck();
	}

	/// <summary>
	/// Cancels any pending deferred save so it cannot run while this handle blocks saving.
	/// </summary>
	public void		AddStopSavingHandle(object handle)
	{
		stopSavingHandles.Add(handle);

		if (attemptSaveCoroutine != null)
		{
			StopCoroutine(attemptSaveCoroutine);
			attemptSaveCoroutine = null;
		}
	}

	/// <summary>
	/// A save attempt is scheduled even if other handles remain; SaveMission then returns without
	/// saving.
	/// </summary>
	public void		RemoveStopSavingHandle(object handle)
	{
		stopSavingHandles.Remove(handle);

		AttemptSave();
	}

	/// <summary>
	/// Restarting the coroutine collapses several releases in one frame into a single save.
	/// </summary>
	private void	AttemptSave()
	{
		if (attemptSaveCoroutine != null)
		{
			StopCoroutine(attemptSaveCoroutine);
		}

		attemptSaveCoroutine = StartCoroutine(AttemptSave_Enumerator());
	}

	private IEnumerator		AttemptSave_Enumerator()
	{
		yield return null;

		SaveMission();

		attemptSaveCoroutine = null;
	}

	public WorldMissionCategory					GetMissionCategory()									=> missionCategory;
	protected void								AddDevComplete(string title, Action callback)			=> devCompletes.Add(title, callback);
	protected void								RemoveDevComplete(string title)							=> devCompletes.Remove(title);
	protected bool								ContainsDevComplete(string title)						=> devCompletes.ContainsKey(title);

	public bool			HasMetRequirementsToStart()
	{
		return HasMetRequirementsToStart(Guid.Empty);
	}

	public bool			HasMetRequirementsToStart(Guid fromGuid)
	{
		// Comparing with false uses Unity's object check, so a destroyed component is also fetched
		// again.
		if (missionRequirement == false)
		{
			missionRequirement = GetComponent<WorldMissionRequirement>();
		}

		if (missionRequirement.HasMetRequirementsToStart(fromGuid) == false)
			return false;

		if (bStaticRequirementsInUse)
		{
			Debug.LogError("Something has gone wrong - trying to access StaticRequirements when it's already in use!");
			return false;
		}

		bStaticRequirementsInUse = true;

		StaticRequirements.Clear();
		// Includes components on this GameObject and on active children. The loop stops at the
		// first failure, and an empty list counts as met.
		GetComponentsInChildren(false,StaticRequirements);

		bool bMetRequirements = true;
		for (int i = 0; i < StaticRequirements.Count; i++)
		{
			IWorldMissionHasMetRequirementsToStart requirement = StaticRequirements[i];

			if (requirement.HasMetRequirementsToStart(this) == false)
			{
				bMetRequirements = false;
				break;
			}
		}

		bStaticRequirementsInUse = false;

		return bMetRequirements;
	}

	public GUIDComponent	GetGUIDComponent()
	{
		// The flag caches the lookup even when it returns null, so GetComponent runs once.
		if (tryGetGuidComponent == false)
		{
			guidComponent = GetComponent<GUIDComponent>();
			tryGetGuidComponent = true;
		}

		return guidComponent;
	}

	public Guid				GetGuid()											=> GetGUIDComponent().GetGUID();
	public string			GetGuidStr()										=> GetGUIDComponent().GetGUIDString();
	/// <summary>
	/// Completion is held by WorldMissionManager, not by the save data.
	/// </summary>
	public bool				IsCompleted()										=> UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(GetGuid());

	public bool				IsSavingAllowed()									=> stopSavingHandles.Count == 0;

	public bool				HasMissionStarted()
	{
		WorldMissionSaveData missionData = GetSaveData();
		// A mission without save data always counts as started.
		return missionData == null || missionData.bMissionStarted == true;
	}

	/// <summary>
	/// Tests the bit at the local player id; for id 2 that is mask &amp; 4. A null controller
	/// returns false without logging.
	/// </summary>
	public bool				IsMissionTodoActive(PlayerController playerController)
	{
		if (playerController)
		{
			WorldMissionSaveData missionData = GetSaveData();

			if (missionData != null)
			{
				// Does the specific player have a todo active.
				return (missionData.playersMissionTodoActiveMask & (1 << playerController.GetLocalPlayerid())) != 0;
			}
			else
			{
				Debug.LogError("Mission doesn't support the todo system");
			}
		}

		return false;
	}

	/// <summary>
	/// Example: with a mask of 0x7FFFFFFF, clearing player 1 gives 0x7FFFFFFD. The event fires
	/// before the icons update and the save runs.
	/// </summary>
	public void				SetMissionTodoActive(PlayerController playerController, bool bTodoActive)
	{
		WorldMissionSaveData missionData = GetSaveData();
		if (missionData != null)
		{
			int playerIndex = playerController.GetLocalPlayerid();

			if (bTodoActive)
				missionData.playersMissionTodoActiveMask |= 1 << playerIndex;
			else
				missionData.playersMissionTodoActiveMask &= ~(1 << playerIndex);

			onMissionPlayersTodoMaskUpdated?.Invoke(this, missionData.playersMissionTodoActiveMask);

			OnPlayersMissionTodoActiveMaskChanged(missionData.playersMissionTodoActiveMask);

			SaveMission();
		}
		else
		{
			Debug.LogError("Mission doesn't support the todo system");
		}
	}

	/// <summary>
	/// Returns the live dictionary, so callers see later additions and removals.
	/// </summary>
	public Dictionary<string, Action>		GetDevCompletes()			=> devCompletes;
	public WorldMissionInfo					GetWorldMissionInfo()		=> missionInfo;

	/// <summary>
	/// Is the todo system supported - this is here because some mission shouldn't show up in the todo.
	/// </summary>
	public virtual bool						IsToDoSupport()				=> GetSaveData() != null;

	/// <summary>
	/// Gives opportunity to the mission to supply any additional tasks to highlight to the player.
	/// </summary>
	public virtual void						GetMissionTasks(List<WorldMissionTask> outMissionTasks) {}
}
