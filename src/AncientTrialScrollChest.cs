/*
 * Runs one scroll chest of the ancient-trials mission. Interacting plays a dialog chosen from the
 * mission state, or, if this chest's scroll is not yet found, runs an unlock cutscene for nearby
 * players that opens the chest and marks the scroll found. The chest learns of the mission in
 * Start or through a start callback, and opens at once if the mission is completed or the scroll
 * is already found. Animation events set bAnimating, which blocks interaction and holds the unlock
 * cutscene open until the chest animation ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialScrollChest : ActionInteract
{
    [SerializeField]
    private MissionDialogScriptableObject lockedDialog;
    [SerializeField]
    private MissionDialogScriptableObject unlockedDialog;
    [SerializeField]
    private MissionDialogScriptableObject notDeliveredDialog;
    [SerializeField]
    private MissionDialogScriptableObject deliveredDialog;
    [SerializeField]
    private MissionDialogScriptableObject completedMissionDialog;
    [SerializeField]
    private AncientTrialsScrollChestType scrollChestType;
    [WorldMission]
    [SerializeField]
    private string ancientMissionGUIDStr;
    [SerializeField]
    private float cutsceneTriggerRadius = 5f;
    [SerializeField]
    private CameraFocusTransition chestCamera;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private Transform cutsceneTransform;

    private Guid ancientMissionGUID;
    /// <summary>
    /// Set only by OnMissionStarted; null when the started mission is not the ancient-trials type.
    /// </summary>
    private WorldMissionWobblyIslandAncientTrials activeMission;
    private bool bAnimating;

    void Start()
    {
        // Falls back to the chest's own transform, so the unlock radius is measured around the
        // chest.
        if (!cutsceneTransform)
        {
            cutsceneTransform = transform;
        }

        if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                OpenChest();
            }
            
            // Handles a mission that is already active at Start, as well as any later start
            // through the callback.
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
            if (activeMission)
            {
                OnMissionStarted(activeMission);
            }
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
        }
    }

    private void OnDestroy()
    {
        // Skips unregistering when no manager instance exists.
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
        }
    }

    private void OpenChest()
    {
        if (animator)
        {
            animator.SetBool("bOpen", true);
        }
    }

    public void AnimationEvent_StartAnimating()
    {
        bAnimating = true;
    }

    public void AnimationEvent_StopAnimating()
    {
        bAnimating = false;
    }

    /// <summary>
    /// Cases are checked in order. A completed mission comes first, then a missing mission or
    /// unplayed intro (locked), then a scroll already found (delivered or not), and otherwise the
    /// unlock cutscene. The unlock runs for the players found within cutsceneTriggerRadius of
    /// cutsceneTransform, and does not run if none are found.
    /// </summary>
    protected override void OnInteract(PlayerController playerController)
    {
        if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
        {
            StartCoroutine(Play_SimpleCutscene(playerController, completedMissionDialog));
        }
        else if (!activeMission || !activeMission.HasIntroPlayed())
        {
            StartCoroutine(Play_SimpleCutscene(playerController, lockedDialog));
        }
        else
        {
            if (activeMission)
            {
                if (activeMission.IsScrollFound(scrollChestType))
                {
                    if (!activeMission.IsScrollDelivered(scrollChestType))
                    {
                        // play not delivered dialog
                        StartCoroutine(Play_SimpleCutscene(playerController, notDeliveredDialog));
                    }
                    else
                    {
                        StartCoroutine(Play_SimpleCutscene(playerController, deliveredDialog));
                    }
                }
                else
                {
                    var localControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(cutsceneTransform.position, cutsceneTriggerRadius, true);
                    if (localControllers.Count > 0)
                    {
                        StartCoroutine(Unlock_Cutscene(localControllers));
                    }
                }
            }
        }
    }

    private IEnumerator Play_SimpleCutscene(PlayerController localController, MissionDialogScriptableObject missionDialog)
    {
        // Plays only for a local controller with a dialog, and skips a controller already in a
        // cutscene, so each StartCutscene is paired with a StopCutscene.
        if (localController && missionDialog && localController.IsLocal())
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(localController))
            {
                yield break;
            }

            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localController, false, false);
            yield return missionDialog.PlayDialogLocally(new List<PlayerController>() { localController }, null);
            UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, localController);
        }
    }
    
    /// <summary>
    /// The chest opens and the cameras focus first. The scroll is marked found after the camera
    /// duration and the unlock dialog follows. The cutscene ends only once the chest animation
    /// clears bAnimating.
    /// </summary>
    private IEnumerator Unlock_Cutscene(List<PlayerController> localControllers)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, false);

        if (localControllers.Count > 0)
        {
            OpenChest();
            if (chestCamera)
            {
                for (int i = 0; i < localControllers.Count; ++i)
                {
                    localControllers[i].SetOwnerCameraFocus(chestCamera, true);
                }

                yield return new WaitForSeconds(chestCamera.GetDuration());
            }

            if (activeMission)
            {
                activeMission.SetScrollFound(scrollChestType, true);
            }
        }

        if (unlockedDialog)
        {
            yield return unlockedDialog.PlayDialogLocally(localControllers, null);
        }

        yield return new WaitUntil(() => !bAnimating);

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
    }

    private void OnMissionStarted(WorldMission mission)
    {
        // A mission of another type leaves activeMission null, which sends later interactions to
        // the locked dialog.
        activeMission = mission as WorldMissionWobblyIslandAncientTrials;
        if (activeMission)
        {
            // Opens the chest at once when the scroll is already marked found at the time the
            // mission is picked up.
            if (activeMission.IsScrollFound(scrollChestType))
            {
                OpenChest();
            }
        }
    }

    /// <summary>
    /// Also refused while this player is in a cutscene or the chest is animating, so the unlock
    /// sequence cannot start twice.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController) && 
               !UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController) && !bAnimating;
    }

    /// <summary>
    /// Draws the unlock radius in the editor, using the same cutsceneTransform fallback as Start.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!cutsceneTransform)
        {
            cutsceneTransform = transform;
        }

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(cutsceneTransform.position, cutsceneTriggerRadius);
    }
}
