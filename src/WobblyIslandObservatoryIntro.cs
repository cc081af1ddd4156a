/*
 * Plays the observatory mission's intro cutscene the first time a local player enters a trigger
 * while the intro is still unplayed. The trigger's local-enter event starts PlayIntro for nearby
 * local players, and the coroutine handle stops a second entry from starting another copy. During
 * the dialog, OnPlayedDialogIndex moves the camera to the telescope map, back, to the terminal and
 * back at set indices. When the cutscene ends, the mission is told the intro has played, which
 * ObservatoryMachineManager and the dialog interactable check before acting.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class WobblyIslandObservatoryIntro : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float playerDistanceRadius = 100f;
    [SerializeField] 
    private WobblyPlayerCharacterTrigger playerTrigger = null;
    [SerializeField] 
    private MissionDialogScriptableObject introDialog = null;
    [SerializeField]
    private CameraFocusTransition cameraFocus = null;
    [SerializeField]
    private CameraFocusTransition terminalCameraFocus = null;
    [SerializeField]
    private CameraFocusTransition mapTelecopeCameraFocus = null;
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        if(playerTrigger != null)
        {
            playerTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        }
    }

    private Coroutine playIntroCoroutine = null;
    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
       // Entries while the intro is already playing are ignored.
       if(playIntroCoroutine == null)
        {
            // As long as the mission exists then play the intro if it has not been seen
            WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
            if(observatoryMission && !observatoryMission.HasPlayedIntro())
            {
                List<PlayerController> localPlayerNearBy = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerDistanceRadius);
                // With no local player inside the radius, nothing starts and a later entry can try
                // again.
                if (localPlayerNearBy.Count > 0)
                {
                    playIntroCoroutine = StartCoroutine(PlayIntro(localPlayerNearBy));
                }
            }
        }
    }

    private IEnumerator PlayIntro(List<PlayerController> localPlayersNearBy)
    {
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, localPlayersNearBy, cameraFocus, introDialog, OnPlayedDialogIndex);

        // Only a run that had nearby players marks the intro as played.
        if (localPlayersNearBy.Count > 0)
        {
            WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
            if (observatoryMission)
            {
                observatoryMission.OnPlayedIntro();
            }
        }

        // Once HasPlayedIntro is true, later entries fail the check above and the intro does not
        // replay.
        playIntroCoroutine = null;
    }

    private IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> localControllers)
    {
        // Indices 6 and 9 show the map telescope and the terminal, and 8 and 10 return to the main
        // focus; any other index leaves the camera unchanged.
        switch (dialogIndex)
        {
            case 6:
                {
                    if (mapTelecopeCameraFocus)
                    {
                        yield return mapTelecopeCameraFocus.SetToCamera(localControllers);
                    }
                }
                break;
            case 8:
                {
                    if (cameraFocus)
                    {
                        yield return cameraFocus.SetToCamera(localControllers);
                    }
                }
                break;
            case 9:
                {
                    if (terminalCameraFocus)
                    {
                        yield return terminalCameraFocus.SetToCamera(localControllers);
                    }
                }
                break;
            case 10:
                {
                    if (cameraFocus)
                    {
                        yield return cameraFocus.SetToCamera(localControllers);
                    }
                }
                break;
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        // Visualizes the radius used to gather local players for the intro.
        Gizmos.DrawWireSphere(transform.position, playerDistanceRadius);
    }
}
