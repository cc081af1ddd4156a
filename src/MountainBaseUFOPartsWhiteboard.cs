/*
 * Ticks items on a whiteboard to show which UFO parts have been collected. On Start it registers
 * for the mission's start callback. If the mission is already active, it hooks the collected-mask
 * event at once; if the mission is already completed, it shows every tick. On each update, a tick
 * is active when its part's bit is set in the collected mask.
 */
using System;
using UnityEngine;

[Serializable]
public class UFOPartsWhiteboardData
{
    public GameObject tickGameObject = null;
    /// <summary>
    /// A flag value that is tested against the collected mask with a bitwise AND.
    /// </summary>
    public MissionBuildUFOPart ufoPart = 0;
}

public class MountainBaseUFOPartsWhiteboard : MonoBehaviour
{
    [SerializeField] UFOPartsWhiteboardData[] whiteboardDatas = null;
    [SerializeField, WorldMission] string ufoMissionGUIDStr = null;

    WorldMissionWobblyIslandBuildUFO buildUFOMission = null;

    System.Guid missionGUID;
    private void Start()
    {
        // Parse throws when the string is null or malformed, so this field must hold a valid GUID.
        missionGUID = System.Guid.Parse(ufoMissionGUIDStr);

        if (UnitySingleton<WorldMissionManager>.Instance)
        {
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);

            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
            if (mission)
            {
                OnMissionStarted(mission);
            }
            else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
            {
                // int.MaxValue sets every bit below the sign bit, so every part with a positive
                // flag value is ticked.
                OnUFOPartsFoundUpdated((MissionBuildUFOPart)int.MaxValue);
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);
        }

        if (buildUFOMission)
        {
            // Unsubscribes so the mission stops calling into this destroyed object.
            buildUFOMission.onCollectedMaskUpdated -= OnMissionCollectedMaskUpdated;
        }
    }

    void OnMissionStarted(WorldMission mission)
    {
        buildUFOMission = mission as WorldMissionWobblyIslandBuildUFO;
        if (buildUFOMission)
        {
            buildUFOMission.onCollectedMaskUpdated += OnMissionCollectedMaskUpdated;
            OnUFOPartsFoundUpdated(buildUFOMission.GetCollectedMask());
        }
    }

    void OnMissionCollectedMaskUpdated(MissionBuildUFOPart mask)
    {
        if (buildUFOMission)
        {
            OnUFOPartsFoundUpdated(buildUFOMission.GetCollectedMask());
        }
    }

    void OnUFOPartsFoundUpdated(MissionBuildUFOPart mask)
    {
        for (int i = 0; i < whiteboardDatas.Length; ++i)
        {
            // For example, a part flag of 4 with a mask of 5 gives 4 and shows the tick, while a
            // mask of 3 gives 0 and hides it.
            whiteboardDatas[i].tickGameObject.SetActive((whiteboardDatas[i].ufoPart & mask) != 0);
        }
    }
}
