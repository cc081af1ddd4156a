/*
 * Swaps the door symbol renderer between its lit and non-lit materials to follow hat delivery in
 * the ancient trials mission. It follows the same pattern as the door: a completed mission shows
 * the symbols lit, an active mission is hooked to its hat-delivered event with its current state
 * applied, and missions that start later are caught by the start callback. The handlers are
 * removed in OnDestroy.
 */
using UnityEngine;

public class AncientTrialMissionDoorSymbols : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string ancientMissionGUIDStr;

    [SerializeField]
    private Renderer renderer;

    [SerializeField]
    private Material litMaterial;
    [SerializeField]
    private Material nonLitMaterial;

    private System.Guid ancientMissionGUID;
    private WorldMissionWobblyIslandAncientTrials activeMission;

    private void Start()
    {
        if (System.Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            // The start callback is added before the current state is checked, so a mission found
            // active here is hooked through the direct call that follows.
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                OnDeliveredHat();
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
            activeMission.onDeliveredHat += OnDeliveredHat;

            // Applies the current state right away, because the event only reports deliveries that
            // happen after hooking.
            if (activeMission.HasDeliveredHat())
            {
                OnDeliveredHat();
            }
            else
            {
                OnNotDeliveredHat();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (activeMission)
        {
            activeMission.onDeliveredHat -= OnDeliveredHat;
        }
    }

    private void OnDeliveredHat()
    {
        if (renderer)
        {
            // Assigns the material reference on this renderer only; the material assets themselves
            // are not modified.
            renderer.sharedMaterial = litMaterial;
        }
    }

    private void OnNotDeliveredHat()
    {
        if (renderer)
        {
            renderer.sharedMaterial = nonLitMaterial;
        }
    }
}
