/*
 * Plays a short cutscene once jellies have been delivered by the conveyor
 * (HasDeliveredJellysConveyor(0)) and the follow-up has not been marked complete. Three paths can
 * start it: the mission starting already in that state, the mission's onDeliveredJelliesConveyor
 * event, and a local player entering the cutscene trigger. It runs only when local players are in
 * range. When it finishes, the mission records completion so the later paths skip it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class JellyManBasementMissionDeliveredJelliesConveyor : HawkNetworkSubBehaviour {
    [SerializeField, WorldMission]
    private string jellyMissionGuidStr;
    [SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private CameraFocusTransition jellyManCamera;
    [SerializeField]
    private MissionDialogScriptableObject postDeliveredJelliesConveyor;
    [SerializeField]
    private CameraFocusTransition carBodyButtonCamera;

    private System.Guid jellyMissionGuid;
    private WorldMissionWobblyIslandJellyManBasement mission;
    /// <summary>
    /// Non-null while the cutscene runs so overlapping starts from the three paths collapse into
    /// one.
    /// </summary>
    private Coroutine cutsceneCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // If the string does not parse, the trigger path still runs but mission stays null, so it
        // does nothing.
        if (System.Guid.TryParse(jellyMissionGuidStr, out jellyMissionGuid)) {
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyMissionGuid);
            if (activeMission) {
                OnMissionStarted(activeMission);
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyMissionGuid, OnMissionStarted);
        }

        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEnteredCutsceneTrigger;
    }

    private void OnLocalPlayerEnteredCutsceneTrigger(PlayerCharacter playerCharacter)
    {
        // Lets a player who walks in later see the cutscene when delivery happened with nobody in
        // range.
        if (mission && !mission.HasCompletedPostDeliveredJelliesConveyor() && mission.HasDeliveredJellysConveyor(0))
        {
            OnDeliveredJelliesConveyor();
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists) {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyMissionGuid, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
        
        // Covers a delivery reached before this component hooked the event.
        if (!mission.HasCompletedPostDeliveredJelliesConveyor() && mission.HasDeliveredJellysConveyor(0)) {
            OnDeliveredJelliesConveyor();
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission) {
            mission.onDeliveredJelliesConveyor += OnDeliveredJelliesConveyor;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission) {
            mission.onDeliveredJelliesConveyor -= OnDeliveredJelliesConveyor;
        }
    }

    /// <summary>
    /// Common entry point. With no local players in range nothing starts and nothing is recorded,
    /// so the trigger path can start it later.
    /// </summary>
    private void OnDeliveredJelliesConveyor()
    {
        if (cutsceneCoroutine != null) {
            return;
        }

        List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);
        if (localControllers.Count > 0) {
            cutsceneCoroutine = StartCoroutine(Cutscene(localControllers));
        }
    }

    private IEnumerator Cutscene(List<PlayerController> localControllers)
    {
        // The simple cutscene is handed the jelly man camera, the dialog and the per-index
        // callback below.
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, localControllers, jellyManCamera, postDeliveredJelliesConveyor, PostDeliveredJelliesConveyorDialogPlayedIndex);

        // Completion is recorded only after the whole cutscene has played, so an interrupted run
        // leaves it repeatable.
        if (mission) {
            mission.CompletePostDeliveredJelliesConveyor();
        }

        cutsceneCoroutine = null;
    }

    /// <summary>
    /// Index 1 moves the camera to the car body button; every other index does nothing.
    /// </summary>
    private IEnumerator PostDeliveredJelliesConveyorDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        if (dialogIndex == 1) {
            if (carBodyButtonCamera) {
                yield return carBodyButtonCamera.SetToCamera(controllers, true);
            }
        }

        yield break;
    }
}
