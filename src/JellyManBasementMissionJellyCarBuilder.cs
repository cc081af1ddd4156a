/*
 * Runs the jelly car build step of the basement mission. A build button unlocks once the
 * delivered-jellies conveyor step is done, and pressing it plays the car-building animation and a
 * follow-up dialog, then records the car as built. NetworkStart locks the button, adopts an
 * already active mission through OnMissionStarted, snaps the animator to its finished state if the
 * mission is already complete, and registers a start callback. OnMissionStarted restores state
 * from mission progress and subscribes to the conveyor completion event, which re-enables the
 * button. The cutscene handle and the animation-finished flag together stop a second press from
 * starting while one runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class JellyManBasementMissionJellyCarBuilder : HawkNetworkSubBehaviour
{
    [SerializeField]
    [WorldMission]
    private string jellyBasementMissionGUIDStr;

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private TouchButtonSet buildCarButton;

    [SerializeField]
    private PlayerControllersRadius controllersRadius;
    
    [SerializeField]
    private CameraFocusTransition cutsceneCamera;

    [SerializeField]
    private CameraFocusTransition jellyManCamera;

    [SerializeField]
    private MissionDialogScriptableObject postBuiltCarDialog;

    [SerializeField]
    private CameraFocusTransition steeringWheelCamera;

    [SerializeField]
    private JellyManBasementSteeringWheelConveyorCutscene conveyorCutscene;
    
    private Guid jellyBasementMissionGUID;
    
    /// <summary>
    /// Starts true so the first press is allowed. OnBuildCarButtonPressed sets it to false, and
    /// only AnimationEvent_Finished, raised by the build animation, sets it back.
    /// </summary>
    private bool bAnimationFinished = true;
    
    private WorldMissionWobblyIslandJellyManBasement mission;

    private Coroutine cutsceneCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        if (Guid.TryParse(jellyBasementMissionGUIDStr, out jellyBasementMissionGUID))
        {
            if (buildCarButton)
            {
                // The button stays locked and off until OnPostJellyDeliveredConveyorCompleted
                // turns it on.
                buildCarButton.SetButtonLocallyDisabled(true);
                buildCarButton.SetOn(false);
                buildCarButton.onButtonPressed.AddListener(OnBuildCarButtonPressed);
            }
            
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementMissionGUID);
            if (activeMission)
            {
                OnMissionStarted(activeMission);
            }

            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(jellyBasementMissionGUID))
            {
                OnMissionCompleted();
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementMissionGUID, OnMissionStarted);
        }
    }

    public void AnimationEvent_Finished()
    {
        bAnimationFinished = true;
    }

    private IEnumerator Cutscene(List<PlayerController> localPlayers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localPlayers, false, false);

        if (cutsceneCamera)
        {
            yield return cutsceneCamera.SetToCamera(localPlayers);
        }

        if (animator)
        {
            animator.SetTrigger("tComplete");
            
            // Evaluates the animator at once so the trigger takes effect this frame rather than at
            // the next animator update.
            animator.Update(0f);

            // Holds the cutscene until the build animation raises its finishing event.
            yield return new WaitUntil(() => bAnimationFinished);
        }

        if (jellyManCamera)
        {
            yield return jellyManCamera.SetToCamera(localPlayers);
        }

        if (postBuiltCarDialog)
        {
            yield return postBuiltCarDialog.PlayDialogLocally(localPlayers, PostBuiltCarDialogIndexPlayed);
        }

        // Recorded after the dialog, so the car counts as built only once the whole sequence has
        // played. The animator is then put into its completed state.
        if (mission)
        {
            mission.CompleteBuiltJellyCar();
        }

        OnPostJellyCarCompleted();
        
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localPlayers);

        cutsceneCoroutine = null;
    }

    private IEnumerator PostBuiltCarDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        // Index 7 starts the conveyor cutscene and cuts to the steering wheel. Index 8 waits for
        // the conveyor cutscene to run and then ends it, and index 9 returns to the jelly man.
        switch (dialogIndex)
        {
            case 7:
                if (conveyorCutscene)
                {
                    conveyorCutscene.StartCutscene();
                }
                if (steeringWheelCamera)
                {
                    yield return steeringWheelCamera.SetToCamera(controllers);
                }
                break;
            case 8:
                if (conveyorCutscene)
                {
                    yield return conveyorCutscene.Cutscene();
                    conveyorCutscene.EndCutscene();
                }
                break;
            case 9:
                if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(controllers);
                }
                break;

        }
    }

    private void OnBuildCarButtonPressed()
    {
        if (!mission)
        {
            return;
        }

        if (cutsceneCoroutine != null || !bAnimationFinished)
        {
            return;
        }

        List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(true);
        // With no players in the radius nothing happens, and the button stays enabled for another
        // press.
        if (playerControllers.Count > 0)
        {
            bAnimationFinished = false;
            cutsceneCoroutine = StartCoroutine(Cutscene(playerControllers));
            if (buildCarButton)
            {
                // The button is not turned back on after the cutscene; only
                // OnPostJellyDeliveredConveyorCompleted enables it.
                buildCarButton.SetButtonLocallyDisabled(true);
                buildCarButton.SetOn(false);
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementMissionGUID, OnMissionStarted);
        }
        UnhookMissionCallbacks();
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
        // A built car takes priority: the animator is set to complete and the button stays locked.
        // Otherwise a finished conveyor step unlocks the button.
        if (mission.IsJellyCarBuilt())
        {
            OnPostJellyCarCompleted();
        }
        else if (mission.HasCompletedPostDeliveredJelliesConveyor())
        {
            OnPostJellyDeliveredConveyorCompleted();
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission)
        {
           mission.onPostJellyDeliveredInConveyorCompleted += OnPostJellyDeliveredConveyorCompleted;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onPostJellyDeliveredInConveyorCompleted -= OnPostJellyDeliveredConveyorCompleted;
        }
    }
    
    private void OnMissionCompleted()
    {
        OnPostJellyCarCompleted();
    }
    
    private void OnPostJellyCarCompleted()
    {
        if (animator)
        {
            animator.SetTrigger("tAlreadyComplete");
            animator.Update(0f);
        }
    }

    private void OnPostJellyDeliveredConveyorCompleted()
    {
        if (buildCarButton)
        {
            buildCarButton.SetButtonLocallyDisabled(false);
            buildCarButton.SetOn(true);
        }
    }
}
