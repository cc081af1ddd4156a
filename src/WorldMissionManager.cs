/*
 * Singleton that spawns a copy of each configured mission prefab once its start requirements are
 * met. It marks each copy active or already completed from saved mission data and notifies
 * listeners through callbacks for every mission, for a GUID or for a type. Spawning starts after
 * scene loading finishes with any extra world scenes loaded, or at Start on the editor fake
 * server. It runs again after each completion so that newly unlocked missions can appear. It also
 * locks and restores local players during cutscenes (input, camera room, camera focus and
 * respawning) and ends cutscenes whose handle object is destroyed.
 */
using System;
using System.Collections;
using Hawk;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Localization.PropertyVariants.TrackedProperties;

/// <summary>
/// DefaultExecutionOrder(-1) runs this component's Awake, OnEnable and Update before scripts with
/// the default order.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-1)]
[RequireComponent(typeof(WorldMissionManager_DailyCompletedMissions))]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.CreateOnNewGameObject }, true, "", false, false)]
public class WorldMissionManager : UnitySingleton<WorldMissionManager>
{
  // Saved progress; while it is null, StartMissionSystem and CompletePreviousMissions do nothing.
  private SaveMissionData localWorldMissionData;
  // Prefabs to spawn; the other lists hold spawned copies, not these.
  [SerializeField] private List<WorldMission> missions = new();

  private List<WorldMission> localActiveMissions = new();
  private Dictionary<Guid, WorldMission> localActiveMissionsDic = new();
  private List<WorldMission> localCompletedMissions = new();
  // Every spawned copy by GUID, active or completed. StartMissionSystem skips GUIDs already here,
  // so each mission spawns once until ClearAllActiveMissions empties this.
  private Dictionary<Guid, WorldMission> localSpawnedMissions = new();

  private HawkAction<WorldMission> onStartCallback = new();
  private HawkAction<WorldMission> onCompletedCallback = new();

  private Dictionary<Guid, HawkAction<WorldMission>> startCallbacks = new();
  // Looked up with the spawned mission's exact runtime type, so a callback added for a base class
  // does not fire for its subclasses.
  private Dictionary<Type, HawkAction<WorldMission>> startCallbacksByType = new();
  private Dictionary<Guid, HawkAction<WorldMission>> completeCallbacks = new();

  private List<PlayerController> localPlayingCutscene = new();
  // One entry per started cutscene and player, polled by UpdateCheckCutsceneHandles.
  private List<WorldMissionCutsceneHandle> localPlayingCutsceneHandles = new();
  private float checkCutsceneHandlesTime;
  // Camera focus each player had before its cutscene, restored by StopCutscene.
  private Dictionary<PlayerController, CameraFocus> localPreviousCameras = new();


  protected override void Awake()
  {
    base.Awake();


  }

  private void Start()
  {
    if (WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer)
    {
      // The editor fake server starts missions here and clears any already spawned.
      Refresh();
    }
  }

  private void OnEnable()
  {
    // Without a SaveGameManager the data stays null and no missions spawn.
    if (SaveGameManager.Instance)
      localWorldMissionData = SaveGameManager.Instance.GetSaveMissionData();
    HawkSceneManager.onFinishedAllSceneLoadingAsync += OnFinishedAllSceneLoadingAsync;
    // Covers loading that finished before this subscribed, since the event would not fire again.
    if (HawkSceneManager.HasFinishedAllSceneAsyncLoading())
    {
      OnFinishedAllSceneLoadingAsync();
    }
  }

  private void OnDisable()
  {
    HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnFinishedAllSceneLoadingAsync;
  }

  private void Update()
  {
    UpdateCheckCutsceneHandles();
  }

  private void UpdateCheckCutsceneHandles()
  {
    // Polls at most every 0.2 seconds; with the stored time starting at 0, the first check happens
    // once Time.time reaches 0.2.
    if (Time.time - checkCutsceneHandlesTime >= 0.2f)
    {
      checkCutsceneHandlesTime = Time.time;

      for (int i = localPlayingCutsceneHandles.Count - 1; i >= 0; i--)
      {
        WorldMissionCutsceneHandle handle = localPlayingCutsceneHandles[i];
        // if the handle is null that indactes that the cutscene reference was destoryed
        if (handle.handle == null || (handle.handle as UnityEngine.Object) == null)
        {
          // The entry is removed here because StopCutscene receives null rather than this entry's
          // handle. A handle that is not a UnityEngine.Object also casts to null, so it is ended
          // on the first check.
          localPlayingCutsceneHandles.RemoveAt(i);
          StopCutscene(null, handle.playerController);
        }
      }
    }
  }

  /// <summary>
  /// Called for every spawned mission
  /// </summary>
  /// <param name="action"></param>
  public void AddStartCallback(Action<WorldMission> action)
  {
    // Fires for each spawned mission, including ones spawned as already completed from the save.
    onStartCallback.AddCallback(action);
  }


  /// <summary>
  /// Removes a callback added for every spawned mission
  /// </summary>
  /// <param name="action"></param>
  public void RemoveStartCallback(Action<WorldMission> action)
  {
    onStartCallback.RemoveCallback(action);
  }

  /// <summary>
  /// Called for well completed missions
  /// </summary>
  /// <param name="action"></param>
  public void AddCompleteCallback(Action<WorldMission> action)
  {
    onCompletedCallback.AddCallback(action);
  }

  public void RemoveCompleteCallback(Action<WorldMission> action)
  {
    onCompletedCallback.RemoveCallback(action);
  }

  /// <summary>
  /// Called when a mission by a specific GUID is completed.
  /// </summary>
  /// <param name="action"></param>
  /// <param name="guid"></param>
  public void AddCompleteCallback(Guid guid, Action<WorldMission> action)
  {
    // A per-GUID list is created on the first add, and RemoveCompleteCallback drops the list once
    // its last callback is gone.
    if (completeCallbacks.TryGetValue(guid, out HawkAction<WorldMission> value))
      value.AddCallback(action);
    else
    {
      HawkAction<WorldMission> newAction = new();
      newAction.AddCallback(action);
      completeCallbacks.Add(guid, newAction);
    }
  }

  public void AddStartCallback<T>(Action<WorldMission> action) where T : WorldMission
  {
    if (startCallbacksByType.TryGetValue(typeof(T), out HawkAction<WorldMission> value))
    {
      value.AddCallback(action);
    }
    else
    {
      HawkAction<WorldMission> newAction = new();
      newAction.AddCallback(action);
      startCallbacksByType.Add(typeof(T), newAction);
    }
  }

  public void RemoveCompleteCallback(Guid guid, Action<WorldMission> action)
  {
    if (completeCallbacks.TryGetValue(guid, out HawkAction<WorldMission> value))
    {
      value.RemoveCallback(action);
      if (!value.HasCallbacks())
      {
        completeCallbacks.Remove(guid);
      }
    }
  }

  public void RemoveStartCallback<T>(Action<WorldMission> action) where T : WorldMission
  {
    if (startCallbacksByType.TryGetValue(typeof(T), out HawkAction<WorldMission> value))
    {
      value.RemoveCallback(action);
      if (!value.HasCallbacks())
      {
        startCallbacksByType.Remove(typeof(T));
      }
    }
  }

  /// <summary>
  /// Called when a mission by a specific GUID is started.
  /// </summary>
  /// <param name="action"></param>
  /// <param name="guid"></param>
  public void AddStartCallback(Guid guid, Action<WorldMission> action)
  {
    if (startCallbacks.TryGetValue(guid, out HawkAction<WorldMission> value))
      value.AddCallback(action);
    else
    {
      HawkAction<WorldMission> newAction = new();
      newAction.AddCallback(action);
      startCallbacks.Add(guid, newAction);
    }
  }

  public void RemoveStartCallback(Guid guid, Action<WorldMission> action)
  {
    if (startCallbacks.TryGetValue(guid, out HawkAction<WorldMission> value))
    {
      value.RemoveCallback(action);
      if (!value.HasCallbacks())
      {
        startCallbacks.Remove(guid);
      }
    }
  }


  private void OnFinishedAllSceneLoadingAsync()
  {
    // Proceeds when there is no WorldManager or it has loaded its extra scenes; otherwise it stays
    // subscribed and tries again after the next load. Once it proceeds, it unsubscribes, so the
    // mission system starts once per enable.
    if (!WorldManager.Instance || (WorldManager.Instance && WorldManager.Instance.HasLoadedExtraScenes()))
    {
      HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnFinishedAllSceneLoadingAsync;
      Refresh(false);
    }
  }

  // Re-allows respawning for each local player under this manager's key and optionally destroys
  // all spawned missions, then spawns whatever now meets its requirements. With bClearActive
  // false, existing copies stay and only new missions are added.
  public void Refresh(bool bClearActive = true)
  {
    List<PlayerController> localPlayers = GameInstance.Instance.GetLocalPlayerControllers();

    // players will not get respawned until the mission manager is ready
    for (int i = 0; i < localPlayers.Count; i++)
    {
      localPlayers[i].SetAllowedToRespawn(this, true);
    }


    if (bClearActive)
      ClearAllActiveMissions();
    StartMissionSystem();
  }

  /// <summary>
  /// Serverside complete all previous complted missions
  /// </summary>
  public void CompletePreviousMissions()
  {
    if (localWorldMissionData == null)
      return;

    if (missions != null)
    {
      foreach (var mission in localCompletedMissions)
      {
        if (mission)
        {
          // Completes again, passing true, every copy that was loaded as completed.
          mission.CompleteMission(true);
        }
      }
    }
  }

  public IEnumerator StartCutsceneCheck(object cutsceneHandle, PlayerController playerController, bool bAllowRespawning)
  {
    // Waits a frame at a time until the player's current cutscene ends, then starts this one.
    while (IsPlayingCutscene(playerController))
    {
      yield return null;
    }

    StartCutscene(cutsceneHandle, playerController, bAllowRespawning);
  }

  public void StartCutscene(object cutsceneHandle, List<PlayerController> nearByControllers, bool bAllowRespawning = false, bool bAllowMovement = false)
  {
    // Walks backwards so RemoveAt skips nothing. Missing players and players already in a cutscene
    // are removed from the caller's list, which then holds only the players that were started.
    for (int i = nearByControllers.Count - 1; i >= 0; i--)
    {
      // listeners are only the local player
      if (!nearByControllers[i] || IsPlayingCutscene(nearByControllers[i]))
        nearByControllers.RemoveAt(i);
      else
        StartCutscene(cutsceneHandle, nearByControllers[i], bAllowRespawning, bAllowMovement);
    }
  }

  public void EndCutscene(object cutsceneHandle, List<PlayerController> nearByControllers)
  {
    for (int i = nearByControllers.Count - 1; i >= 0; i--)
    {
      // listeners are only the local player
      if (nearByControllers[i])
        StopCutscene(cutsceneHandle, nearByControllers[i]);
    }
  }


  public IEnumerator PlaySimpleCutscene(object cutsceneHandle, List<PlayerController> nearByControllers, CameraFocusTransition cameraFocus, MissionDialogScriptableObject dialog, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
  {
    StartCutscene(cutsceneHandle, nearByControllers);
    // The list now holds only players who entered this cutscene, so an empty list means there is
    // nobody to show it to.
    if (nearByControllers.Count == 0)
      yield break;
    if (cameraFocus)
    {
      for (int i = 0; i < nearByControllers.Count; i++)
      {
        nearByControllers[i].SetOwnerCameraFocus(cameraFocus, true);
      }
      // Waits for the focus transition's duration before any dialog plays.
      yield return new WaitForSeconds(cameraFocus.GetDuration());
    }

    if (dialog)
      yield return dialog.PlayDialogLocally(nearByControllers, playedDialogIndex);

    // Ends the cutscene for the same filtered players it started.
    EndCutscene(cutsceneHandle, nearByControllers);
  }

  ///<summary>
  /// When begining a cutscene call EndCutscene when ending the cutscene
  /// Main usage to lock player and camera movement
  /// Optional
  /// </summary>
  public void StartCutscene(object cutsceneHandle, PlayerController playerController, bool bAllowRespawning = false, bool bAllowMovement = false)
  {
    // A duplicate start is only logged, and the player is still added again.
    if (localPlayingCutscene.Contains(playerController))
    {
      Debug.LogError($"This player is already playing a cutscene! ", playerController.gameObject);
    }

    // Add to handles
    WorldMissionCutsceneHandle handle = new(cutsceneHandle, playerController);
    localPlayingCutsceneHandles.Add(handle);

    localPlayingCutscene.Add(playerController);
    if (playerController)
    {
      localPreviousCameras.Add(playerController, playerController.GetCurrentCameraFocus()); // store previous camera
      // The manager passes itself as owner of the respawn, room and input locks, and StopCutscene
      // releases them with the same owner.
      playerController.SetAllowedToRespawn(this, bAllowRespawning);
      // Always remove the free camera when starting a cutscene regardless of movement
      playerController.ServerDestoryFreeCamera();

      GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
      if (gameplayCamera)
        gameplayCamera.DisableActiveRoom(this);

      if (!bAllowMovement)
      {
        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        if (inputManager)
          inputManager.DisableGameplayInput(this, true);
      }
    }
  }

  /// <summary>
  /// End a cutscene. This undos everything that StartCutscene did.
  /// </summary>
  public void StopCutscene(object cutsceneHandle, PlayerController playerController)
  {
    // Only logged; the rest of the cleanup still runs.
    if (!localPlayingCutscene.Contains(playerController))
    {
      Debug.LogError($"This player is not playing a cutscene", playerController.gameObject);
    }

    // remove stored handle
    for (int i = localPlayingCutsceneHandles.Count - 1; i >= 0; i--)
    {
      // Removes only the last-added entry that matches both handle and player, so other cutscenes
      // of the same player or handle stay.
      if (localPlayingCutsceneHandles[i].handle == cutsceneHandle && localPlayingCutsceneHandles[i].playerController == playerController)
      {
        localPlayingCutsceneHandles.RemoveAt(i);
        break;
      }
    }

    localPlayingCutscene.Remove(playerController);
    if (playerController)
    {
      PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
      if (playerBasedUI)
      {
        UIPlayerBasedMissionCanvas missionUI = playerBasedUI.GetUIMissionCanvas();
        if (missionUI)
        {
          missionUI.HideMissionDialog();
        }
      }

      GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
      if (gameplayCamera)
        gameplayCamera.EnableActiveRoom(this);
      // restore camera
      if (localPreviousCameras.TryGetValue(playerController, out CameraFocus camera))
      {
        playerController.SetOwnerCameraFocus(camera, true);
      }
      playerController.SetAllowedToRespawn(this, true);

      PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
      if (inputManager)
        inputManager.EnableGameplayInput(this);
    }
    // This runs outside the player null check, so a destroyed player's stored camera entry is
    // still cleared.
    localPreviousCameras.Remove(playerController);
  }

  private void StartMissionSystem()
  {
    // Load saved mission data
    if (localWorldMissionData == null)
      return;


    if (missions != null)
    {
      foreach (var mission in missions)
      {
        // Requirements are checked on the prefab. A mission that fails them now is retried on the
        // next run, after a completion or a Refresh.
        if (mission && mission.HasMetRequirementsToStart() && !localSpawnedMissions.ContainsKey(mission.GetGuid()))
        {
          WorldMission newMission = Instantiate(mission, transform);
          if (newMission)
          {
            // Registered before anything else on the copy runs, so a re-entrant StartMissionSystem
            // cannot spawn it twice.
            localSpawnedMissions.Add(newMission.GetGuid(), newMission);
            newMission.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            // Completed missions are deactivated and completed on load and never subscribed to
            // onMissionCompleted, so they never reach OnMissionCompleted or write to the save
            // again.
            if (localWorldMissionData.IsCompleted(mission.GetGuid()))
            {
              newMission.gameObject.SetActive(false);

              newMission.LoadMissionData(); // load data before complete to insure it loads instantly
              newMission.CompleteMission(true);
              // skip completed missions
              localCompletedMissions.Add(newMission);
            }
            else
            {
              // Subscribing and listing the mission before StartMission lets OnMissionCompleted
              // handle a mission that completes during StartMission.
              newMission.onMissionCompleted += OnMissionCompleted;
              localActiveMissions.Add(newMission);
              localActiveMissionsDic.Add(newMission.GetGuid(), newMission);
              newMission.StartMission();
            }

            // Invoked after starting mission so the listener has time to get missions up and running
            onStartCallback.Invoke(ref newMission);
            // Per-GUID callbacks and then per-type callbacks fire after the callback for every
            // mission.
            if (startCallbacks.TryGetValue(newMission.GetGuid(), out HawkAction<WorldMission> missionCallback))
              missionCallback?.Invoke(ref newMission);
            if (startCallbacksByType.TryGetValue(newMission.GetType(), out HawkAction<WorldMission> typeCallback))
              typeCallback?.Invoke(ref newMission);
          }
        }
      }
    }
  }

  // Destroys every spawned copy, active and completed, and empties all lookups so the next
  // StartMissionSystem spawns them afresh.
  private void ClearAllActiveMissions()
  {
    for (int i = 0; i < localActiveMissions.Count; i++)
    {
      Destroy(localActiveMissions[i].gameObject);
    }

    for (int i = 0; i < localCompletedMissions.Count; i++)
    {
      Destroy(localCompletedMissions[i].gameObject);
    }

    localSpawnedMissions.Clear();
    localActiveMissions.Clear();
    localCompletedMissions.Clear();
    localActiveMissionsDic.Clear();
  }

  private void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
  {
    // Save mission data
    if (localActiveMissions.Remove(worldMission))
    {
      // Runs only when Remove found the mission in the active list, so repeat completions and
      // missions loaded as completed are ignored.
      localActiveMissionsDic.Remove(worldMission.GetGuid());
      // Marks the GUID completed in the save data, which IsMissionCompleted and later spawns read.
      if (localWorldMissionData != null)
        localWorldMissionData.Complete(worldMission.GetGuid());

      worldMission.onMissionCompleted -= OnMissionCompleted;
      onCompletedCallback.Invoke(ref worldMission);
      if (completeCallbacks.TryGetValue(worldMission.GetGuid(), out HawkAction<WorldMission> missionCallback))
        missionCallback?.Invoke(ref worldMission);

      // The completed copy is kept inactive rather than destroyed. The StartMissionSystem call
      // that follows spawns missions whose requirements this completion has now met.
      worldMission.gameObject.SetActive(false);
      localCompletedMissions.Add(worldMission);

      // start new missions if requirements are met
      StartMissionSystem();
    }
  }

  public bool IsMissionActive(Guid guid)
  {
    // Counts as active only while the mission is listed and its GameObject is also active in the
    // hierarchy.
    return localActiveMissionsDic.TryGetValue(guid, out WorldMission worldMission) && worldMission.gameObject.activeInHierarchy;
  }

  public bool IsMissionCompleted(Guid guid)
  {
    // Reads the save data, so it also answers for missions that are not spawned.
    return localWorldMissionData.IsCompleted(guid);
  }


  public T GetActiveMission<T>(Guid guid) where T : WorldMission
  {
    if (localActiveMissionsDic.TryGetValue(guid, out WorldMission worldMission))
    {
      if (!worldMission.gameObject.activeInHierarchy)
        return default;
      // Returns null if the mission is inactive or is not a T.
      return worldMission as T;

    }
    return default;
  }

  public WorldMission GetActiveMission(Guid guid)
  {
    return GetActiveMission<WorldMission>(guid);
  }


  /// <summary>
  /// Use IsMissionActive to check if the returned mission is active
  /// </summary>
  /// <param name="guid"></param>
  /// <returns></returns>
  public WorldMission GetMission(Guid guid)
  {
    localSpawnedMissions.TryGetValue(guid, out WorldMission outResult);
    return outResult;
  }

  public T GetFirstActiveMissionByType<T>() where T : WorldMission
  {
    Type type = typeof(T);
    for (int i = 0; i < localActiveMissions.Count; i++)
    {
      // Exact type match; subclasses of T are not returned.
      if (localActiveMissions[i].GetType() == type)
      {
        return localActiveMissions[i] as T;
      }
    }
    return default;
  }

  public List<WorldMission> GetActiveMissions()
  {
    // Returns the live list, so changes made by the caller change the manager's state.
    return localActiveMissions;
  }

  public List<WorldMission> GetCompletedMissions()
  {
    return localCompletedMissions;
  }

  public bool IsPlayingCutscene(PlayerController playerController)
  {
    return localPlayingCutscene.Contains(playerController);
  }


  public List<WorldMission> GetAllMissions()
  {
    return missions;
  }
}
