/*
 * Tracks which museum artifacts, identified by GUID, have been found, and reacts when that
 * changes. MissionMuseumData holds the found set as a runtime Guid list and mirrors it to a
 * serialized string list around Unity serialization. WorldMissionMuseum updates that data, starts
 * the mission, and runs a coroutine that may play a found dialog for nearby players, then reruns
 * collection unlock checks and fires per-GUID callbacks. Collection components under this object
 * are gathered in Awake and rechecked when data loads or a local player controller is assigned.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


[System.Serializable]
public class MissionMuseumData : WorldMissionSaveData
{
    /// <summary>
    /// Returns true only when the set actually changed. Adding a GUID already found, or removing
    /// one that is absent, returns false, and the mission then skips its callbacks and saving.
    /// </summary>
    public bool SetFound(bool bFound, Guid guid)
    {
        int indexOf = nonSerialized_foundArtifacts_GUIDs.IndexOf(guid);

        if (bFound) {
            if (indexOf == -1) {
                nonSerialized_foundArtifacts_GUIDs.Add(guid);
                return true;
            }
        }
        else if (indexOf != -1) {
            nonSerialized_foundArtifacts_GUIDs.RemoveAt(indexOf);

            return true;
        }

        return false;
    }

    public bool HasFound(Guid guid)
    {
        return nonSerialized_foundArtifacts_GUIDs.IndexOf(guid) != -1;
    }

    public override void OnBeforeSerialize()
    {
        base.OnBeforeSerialize();

        // The list is rebuilt from scratch on each save, so removed GUIDs do not linger in the
        // serialized list.
        foundArtifacts.Clear();

        for (int i = 0; i < nonSerialized_foundArtifacts_GUIDs.Count; i++) {
            foundArtifacts.Add(nonSerialized_foundArtifacts_GUIDs[i].ToString());
        }
    }

    public override void OnAfterDeserialize()
    {
        base.OnAfterDeserialize();

        nonSerialized_foundArtifacts_GUIDs.Clear();

        // A string that fails to parse is dropped, so one damaged entry loses only that artifact
        // rather than the whole load.
        for (int i = 0; i < foundArtifacts.Count; i++) {
            if (Guid.TryParse(foundArtifacts[i], out Guid guid)) {
                nonSerialized_foundArtifacts_GUIDs.Add(guid);
            }
        }
    }

    [SerializeField]
    private List<string> foundArtifacts = new List<string>();

    [NonSerialized]
    private List<Guid> nonSerialized_foundArtifacts_GUIDs = new List<Guid>();
}

public class WorldMissionMuseum : WorldMission
{
    private MissionMuseumData museumData = new MissionMuseumData();
    /// <summary>
    /// Holds one HawkAction per artifact GUID. An entry is created on the first subscription and
    /// removed once its last callback is gone.
    /// </summary>
    private Dictionary<Guid, HawkAction<Guid, bool, bool>> foundChangedCallback = new Dictionary<Guid, HawkAction<Guid, bool, bool>>();
    [SerializeField]
    private MissionDialogScriptableObject[] foundDialogs;

    MissionMuseumCollectionData[] collectionDatas;

    protected override void Awake()
    {
        base.Awake();

        collectionDatas = GetComponentsInChildren<MissionMuseumCollectionData>();
    }

    protected override void OnStartMission()
    {
        base.OnStartMission();
    }

    void CollectionsDoUnlockCheck(bool bAlreadyCompleted)
    {
        for (int i = 0; i < collectionDatas.Length; i++) {
            if (collectionDatas[i] != null) {
                // With bAlreadyCompleted true, every collection is rechecked, including unlocked
                // ones; otherwise only collections that are still locked are checked.
                if (bAlreadyCompleted || !collectionDatas[i].IsUnlocked()) {
                    collectionDatas[i].DoUnlockCheck(museumData, bAlreadyCompleted);
                }
            }
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (GameInstance.Instance) {
            GameInstance.Instance.onAssignedPlayerController += OnAssignedPlayerController;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (GameInstance.InstanceExists) {
            GameInstance.Instance.onAssignedPlayerController -= OnAssignedPlayerController;
        }
    }

    protected override void OnMissionDataLoaded(object data)
    {
        base.OnMissionDataLoaded(data);

        CollectionsDoUnlockCheck(true);
    }

    void OnAssignedPlayerController(PlayerController playerController)
    {
        if (playerController.IsLocal()) {
            CollectionsDoUnlockCheck(true);
        }
    }

    public void AddFoundChangedCallback(Guid guid, Action<Guid, bool, bool> callback)
    {
        if (foundChangedCallback.TryGetValue(guid, out HawkAction<Guid, bool, bool> callbackAction)) {
            callbackAction.AddCallback(callback);
        }
        else {
            HawkAction<Guid, bool, bool> newCallbackAction = new HawkAction<Guid, bool, bool>();

            newCallbackAction.AddCallback(callback);

            foundChangedCallback.Add(guid, newCallbackAction);
        }
    }

    public void RemoveFoundChangedCallback(Guid guid, Action<Guid, bool, bool> callback)
    {
        if (foundChangedCallback.TryGetValue(guid, out HawkAction<Guid, bool, bool> callbackAction)) {
            if (callbackAction.RemoveCallback(callback) && callbackAction.HasCallbacks() == false) {
                foundChangedCallback.Remove(guid);
            }
        }
    }

    void InvokeFoundChangedCallback(Transform target, Guid guid, bool bFound, bool bPreviouslyCompleted)
    {
        StartCoroutine(InvokeFoundChangedCallback_Enumerator(target, guid, bFound, bPreviouslyCompleted));

        // StartCoroutine runs the enumerator up to its first yield before returning. So when no
        // dialog plays, the unlock check and callbacks have already run by the time the mission
        // starts.
        StartMissionIfNotAlready(true);
    }

    IEnumerator InvokeFoundChangedCallback_Enumerator(Transform target, Guid guid, bool bFound, bool bPreviouslyCompleted)
    {
        if (target && foundDialogs != null && foundDialogs.Length != 0) {
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(target.position, 100f, true);
            
            // Iterates backwards because players already in a cutscene are removed from the list
            // in place. The players left are put into this mission's cutscene here and released
            // after the dialog.
            for (int i = playerControllers.Count - 1; i >= 0; i--) {
                if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerControllers[i]) == false) {
                    UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerControllers[i]);
                }
                else {
                    playerControllers.RemoveAt(i);
                }
            }

            if (playerControllers.Count > 0) {
                // The integer Random.Range excludes its upper bound, so any index from 0 to
                // Length-1 can be chosen.
                MissionDialogScriptableObject dialog = foundDialogs[UnityEngine.Random.Range(0, foundDialogs.Length)];

                if (dialog) {
                    yield return dialog.PlayDialogLocally(playerControllers);
                }
            }

            // Cutscenes are stopped for the same players even when the chosen dialog was null.
            for (int i = 0; i < playerControllers.Count; i++) {
                UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerControllers[i]);
            }
        }

        CollectionsDoUnlockCheck(false);

        if (foundChangedCallback.TryGetValue(guid, out HawkAction<Guid, bool, bool> callbackAction)) {
            callbackAction.Invoke(ref guid, ref bFound, ref bPreviouslyCompleted);
        }
    }

    public bool SetFound(Transform target, bool bFound, string guid)
    {
        if (Guid.TryParse(guid, out Guid guidRes)) {
            // Only this string overload saves the mission; the Guid overload updates state and
            // callbacks without saving.
            if (SetFound(target, bFound, guidRes)) {
                SaveMission();

                return true;
            }
        }

        return false;
    }

    public bool SetFound(Transform target, bool bFound, Guid guid)
    {
        if (museumData.SetFound(bFound, guid)) {
            InvokeFoundChangedCallback(target, guid, bFound, false);

            return true;
        }

        return false;
    }

    public bool HasFound(Guid guid)
    {
        return museumData.HasFound(guid);
    }

    public bool HasFound(string guid)
    {
        if (Guid.TryParse(guid, out Guid guidRes)) {
            return HasFound(guidRes);
        }

        return false;
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return museumData;
    }

    public MissionMuseumCollectionData GetCollectionDataFromArtifact(Guid artifactGUID)
    {
        if (collectionDatas != null) {
            for (int i = 0; i < collectionDatas.Length; i++) {
                MissionMuseumCollectionData data = collectionDatas[i];

                // Returns the first collection in collectionDatas that contains the artifact.
                if (data.IsArtifactInCollection(artifactGUID)) {
                    return data;
                }
            }
        }

        return null;
    }
}
