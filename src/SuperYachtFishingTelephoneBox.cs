/*
 * Shows an availability object on a telephone box and allows the local player to use it only after
 * the super yacht mission is completed. At network start it copies the mission's current state,
 * then subscribes to start and complete events so a restart locks it again. Callbacks are removed
 * on destroy if the mission manager still exists.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(TelephoneBox))]
public class SuperYachtFishingTelephoneBox : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField, WorldMission] private string superYachtMissionGuidStr;
    [SerializeField] private GameObject avaliableGameObject;

    private Guid superYachtMissionGuid;
    /// <summary>
    /// Starts false, so a local player cannot use the box until the mission is seen as completed.
    /// </summary>
    private bool bUnlocked;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (System.Guid.TryParse(superYachtMissionGuidStr, out superYachtMissionGuid))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(superYachtMissionGuid);
            if (mission)
            {
                // Completion is checked after the active check, so if both hold, the box ends up
                // unlocked.
                OnMissionStarted(mission);
            }
            
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(superYachtMissionGuid))
            {
                OnMissionCompleted(null);
            }
            
            UnitySingleton<WorldMissionManager>.Instance.AddCompleteCallback(superYachtMissionGuid, OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(superYachtMissionGuid, OnMissionStarted);
        }

        // The gate is added even when the GUID fails to parse, leaving local players locked out.
        GetComponent<ActionEnterExitInteract>().isAllowedToInteract.AddCallback(IsAllowedToInteract);
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            // Removal uses the GUID parsed at start, the same one the callbacks were added with.
            UnitySingleton<WorldMissionManager>.Instance.RemoveCompleteCallback(superYachtMissionGuid, OnMissionCompleted);
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(superYachtMissionGuid, OnMissionStarted);
        }
    }

    private void OnMissionCompleted(WorldMission worldMission)
    {
        bUnlocked = true;
        
        if (avaliableGameObject)
        {
            avaliableGameObject.SetActive(true);
        }
    }
    
    private void OnMissionStarted(WorldMission worldMission)
    {
        bUnlocked = false;

        if (avaliableGameObject)
        {
            avaliableGameObject.SetActive(false);
        }
    }

    private bool IsAllowedToInteract(PlayerController controller)
    {
        // Allow non-local controllers to interact since no point in icon showing if we can't press the button.
        if (!controller || !controller.IsLocal())
        {
            return true;
        }

        // Null or non-local controllers always pass the check above; only the local player depends
        // on the unlock state.
        return bUnlocked;
    }
}
