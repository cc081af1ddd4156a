/*
 * Shows a notepad tick for each scientist type found in the find-scientists mission. Start
 * registers for the mission's start and catches up if the mission is already active, or ticks
 * every entry if the mission is completed. Once subscribed, each found update plays a sound and
 * recomputes every tick from the found flags.
 */
using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Pairs one scientist type with the object shown as its tick.
/// </summary>
[Serializable]
public class ScientistNotepadData
{
    public FindScientistsType scientistType;
    public GameObject tickObject;
}

[DisallowMultipleComponent]
public class LabScientistNotepad : MonoBehaviour
{
    [SerializeField, WorldMissionAttribute]
    private string scientistMissionGuidStr;

    [SerializeField]
    private ScientistNotepadData[] notepadDatas;

    [SerializeField, FMODUnity.EventRef]
    private string tickSound = "event:/UI/UI_ScientistFound";

    private WorldMissionWobblyIslandFindScientists scientistsMission;
    /// <summary>
    /// Stored so OnDestroy can unregister using the same GUID.
    /// </summary>
    private Guid missionGUID;

    private void Start()
    {
        if (Guid.TryParse(this.scientistMissionGuidStr, out missionGUID) == false)
            return;

        if (UnitySingleton<WorldMissionManager>.Instance == null)
            return;

        // Registered before checking the active mission, so a mission that starts later still
        // subscribes.
        UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(this.missionGUID, OnWorldMissionStarted);

        WorldMission worldMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(this.missionGUID);
        
        if (worldMission != null)
        {
            OnWorldMissionStarted(worldMission);
        }
        else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(this.missionGUID) == true)
        {
            // A completed mission shows every tick without subscribing to updates.
            for (int i = 0; i < this.notepadDatas.Length; ++i)
            {
                this.notepadDatas[i].tickObject.SetActive(true);
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists == true)
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(this.missionGUID, OnWorldMissionStarted);

        if (this.scientistsMission)
            this.scientistsMission.onFoundUpdated -= OnFoundUpdated;
    }

    private void OnWorldMissionStarted(WorldMission worldMission)
    {
        // A mission of any other type casts to null and nothing is subscribed.
        this.scientistsMission = worldMission as WorldMissionWobblyIslandFindScientists;

        if (this.scientistsMission)
        {
            this.scientistsMission.onFoundUpdated += OnFoundUpdated;

            UpdateScientistCheckList(this.scientistsMission.GetFoundScientists());
        }
    }

    private void OnFoundUpdated(FindScientistsType scientistsFound)
    {
        if (!string.IsNullOrEmpty(tickSound))
            FMODUnity.RuntimeManager.PlayOneShot(tickSound, default);

        UpdateScientistCheckList(scientistsFound);
    }

    private void UpdateScientistCheckList(FindScientistsType scientistsFound)
    {
        for (int i = 0; i < this.notepadDatas.Length; ++i)
        {
            // The types are combined with bitwise AND; for example, a type flag of 0b010 against a
            // found mask of 0b011 gives a nonzero result, so the tick shows.
            this.notepadDatas[i].tickObject.SetActive((this.notepadDatas[i].scientistType & scientistsFound) != 0);
        }
    }
}
