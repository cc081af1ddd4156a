/*
 * Shows the hat on the plinth once the ancient trials mission has its hat delivered, and hides it
 * while an active mission has not. A completed mission counts as delivered. Missions that start
 * later are caught by the start callback, and the handler on the hat-delivered event is removed in
 * OnDestroy. Despite their names, both handlers respond to hat delivery, not to a cutscene.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialMissionHatPlinth : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string ancientMissionGUIDStr;

    [SerializeField]
    private GameObject hatGameObject;

    private System.Guid ancientMissionGUID;
    private WorldMissionWobblyIslandAncientTrials activeMission;

    private void Start()
    {
        if (System.Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            // The start callback is registered first, and the current state is then applied
            // directly.
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);

            if(UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                OnPlayedTrialDoorCutscene();
            }
            else
            {
                WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
                if (activeMission)
                {
                    OnMissionStarted(activeMission);
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission mission)
    {
        activeMission = mission as WorldMissionWobblyIslandAncientTrials;
        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (activeMission)
        {
            // Bound to the hat-delivered event, so the hat appears as soon as delivery happens.
            activeMission.onDeliveredHat += OnPlayedTrialDoorCutscene;

            if (activeMission.HasDeliveredHat())
            {
                OnPlayedTrialDoorCutscene();
            }
            else
            {
                // While an active mission has no hat delivered, the plinth hat is hidden.
                OnNotPlayedTrialDoorCutscene();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (activeMission)
        {
            activeMission.onDeliveredHat -= OnPlayedTrialDoorCutscene;
        }
    }

    private void OnPlayedTrialDoorCutscene()
    {
        if(hatGameObject)
        {
            hatGameObject.SetActive(true);
        }
    }

    private void OnNotPlayedTrialDoorCutscene()
    {
        if (hatGameObject)
        {
            hatGameObject.SetActive(false);
        }
    }
}
