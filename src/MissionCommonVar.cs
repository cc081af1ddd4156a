/*
 * Refers to one variable of one mission through two serialized GUID strings. It forwards reads,
 * writes and stop-saving handles to the world mission manager. Each call reparses the mission
 * GUID, so an unparseable string makes the getters return 0 or false and the setters do nothing.
 * Change notifications are set up lazily: the first added callback hooks the mission now if it is
 * active and also registers for the mission's start. Each change is then passed on to every stored
 * callback, and removing the last callback unhooks both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

[Serializable]
public class MissionCommonVar
{
    [SerializeField, WorldMission(typeof(WorldMissionCommon))] private string missionGUID;
    [SerializeField] private string variableGUIDStr;

    /// <summary>
    /// Listeners invoked from OnVariableChangedCallback; duplicates are allowed and each one is
    /// invoked.
    /// </summary>
    private List<WorldMissionCommon.OnMissionCommonVariableChanged> callbacks;

    /// <summary>
    /// True between Setup and Unsetup; AddVariableChangeCallback checks it so Setup runs only once.
    /// </summary>
    private bool bSetup;
    /// <summary>
    /// Mission hooked by OnMissionStarted; it stays null until the mission is active.
    /// </summary>
    private WorldMissionCommon mission;

    /// <summary>
    /// Parsed form of missionGUID, overwritten by every parse below.
    /// </summary>
    private Guid _missionGUID;

    private void Setup()
    {
        if (bSetup)
        {
            Debug.LogError("You have already setup this variable");
            return;
        }

        bSetup = true;

        if (callbacks == null)
            callbacks = new List<WorldMissionCommon.OnMissionCommonVariableChanged>();

        // If the GUID fails to parse, bSetup is still true but nothing is hooked, so the callbacks
        // never fire.
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMissionManager worldMissionManager = UnitySingleton<WorldMissionManager>.Instance;
            if (worldMissionManager)
            {
                // A mission that is already active is hooked immediately; the start callback
                // covers a later start, when OnMissionStarted runs again.
                WorldMissionCommon missionCommon = worldMissionManager.GetActiveMission<WorldMissionCommon>(_missionGUID);
                if (missionCommon)
                    OnMissionStarted(missionCommon);

                worldMissionManager.AddStartCallback(_missionGUID, OnMissionStarted);
            }
        }
    }

    private void Unsetup()
    {
        if (!bSetup)
            return;

        bSetup = false;

        // Removal is skipped when no manager instance exists.
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
            UnitySingleton<WorldMissionManager>.GetRawInstance().RemoveStartCallback(_missionGUID, OnMissionStarted);

        if (mission)
            mission.RemoveVariableChangedCallback(variableGUIDStr, OnVariableChangedCallback);
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionCommon;
        if (mission)
            mission.AddVariableChangedCallback(variableGUIDStr, OnVariableChangedCallback, true);
    }

    private void OnVariableChangedCallback(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        for (int i = 0; i < callbacks.Count; i++)
            callbacks[i]?.Invoke(mission, variableGUIDStr, variableValue);
    }

    public void AddVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback, bool bInvokeCallback = true)
    {
        if (!bSetup)
            Setup();

        // With a hooked mission and bInvokeCallback, the new listener receives the current value
        // at once, before it is stored. A null callback is stored but skipped when changes are
        // passed on.
        if (mission && bInvokeCallback && callback != null)
            callback.Invoke(mission, variableGUIDStr, mission.GetVariable(variableGUIDStr));

        callbacks.Add(callback);
    }

    public void RemoveVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback)
    {
        // Remove drops one occurrence, and unhooking happens only when the list becomes empty, so
        // a callback added twice must be removed twice.
        if (callbacks != null && callbacks.Remove(callback) && callbacks.Count == 0)
            Unsetup();
    }

    public void SetVariable(int value, bool bSave = true)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            // Writes go only to an active mission; when it is not active, an error is logged and
            // nothing changes.
            WorldMissionCommon mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID) as WorldMissionCommon;
            if (mission)
                mission.SetVariable(variableGUIDStr, value, bSave);
            else
                Debug.LogError("Something went wrong setting variable - Mission doesn't exist");
        }
    }

    public int GetVariable()
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            // Reads use GetMission rather than GetActiveMission.
            WorldMissionCommon mission = UnitySingleton<WorldMissionManager>.Instance.GetMission(_missionGUID) as WorldMissionCommon;
            // When no mission object is found but the mission is completed, the value reads as
            // int.MaxValue, so a GreaterThanEqualTo 3 requirement on it still passes.
            if (mission)
                return mission.GetVariable(variableGUIDStr);
            else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(_missionGUID))
                return int.MaxValue;
        }

        // An unparseable GUID, or a mission that is neither found nor completed, yields 0.
        return 0;
    }

    public void IncrementValue(bool bSave = true)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMissionCommon mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID) as WorldMissionCommon;
            if (mission)
                mission.IncrementValue(variableGUIDStr, bSave);
            else
                Debug.LogError("Something went wrong incrementing variable - Mission doesn't exist");
        }
    }

    public void DecrementValue(bool bSave = true)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMissionCommon mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID) as WorldMissionCommon;
            if (mission)
                mission.DecrementValue(variableGUIDStr, bSave);
            else
                Debug.LogError("Something went wrong decrementing variable - Mission doesn't exist");
        }
    }

    public void AddStopSavingVar(object handle)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID);
            if (mission)
                mission.AddStopSavingHandle(handle);
            else
                Debug.LogError("Can't add stop saving var because there is no mission");
        }
    }

    public void RemoveStopSavingVar(object handle)
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(_missionGUID);
            if (mission)
                mission.RemoveStopSavingHandle(handle);
            else
                Debug.LogError("Can't remove stop saving var because there is no mission");
        }
    }

    public bool IsMissionCompleted()
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
            return UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(_missionGUID);

        return false;
    }

    public bool IsMissionActive()
    {
        if (Guid.TryParse(missionGUID, out _missionGUID))
            return UnitySingleton<WorldMissionManager>.Instance.IsMissionActive(_missionGUID);

        return false;
    }
}
