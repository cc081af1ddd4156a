/*
 * Runs the closing cutscene of the ancient trials mission and keeps a hoverboard object in step
 * with mission progress. At network start it subscribes to the completion trigger, looks up the
 * mission from the configured GUID, applies its current state and registers for later starts. The
 * hoverboard is hidden once the trials are complete and shown while they are not. When the first
 * local player enters the trigger after the hat is delivered and before the trials are complete,
 * one cutscene coroutine shows the table text, lights one text line per dialog step, plays the
 * unlock particle, hides the hoverboard, completes the trials and ends the cutscene.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionCompleteTrials : HawkNetworkSubBehaviour
{
    [SerializeField]
    [WorldMission]
    private string missionGUIDStr;

    [SerializeField]
    private WobblyPlayerCharacterTrigger completeTrigger;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [SerializeField]
    private BaseParticle hoverboardUnlockParticle;
    [SerializeField]
    private GameObject hoverboardGameObject;

    [SerializeField]
    private CameraFocusTransition textCameraFocus;

    [SerializeField]
    private CameraFocusTransition hoverboardCameraFocus;

    [SerializeField]
    private MissionDialogScriptableObject textDialog;

    [SerializeField]
    private Renderer tableTextRenderer;
    [SerializeField]
    private Material nonLitMaterial;
    [SerializeField]
    private Material litMaterial;

    [SerializeField]
    private float particleTimeLeadingSeconds = 3.3f;
    [SerializeField]
    private float particleTimePostSeconds = 1.5f;

    /// <summary>
    /// Slots in the table renderer's material array, so both must be below its length or the index
    /// throws; dialog step 0 lights the firstLineIndex slot and step 1 lights the secondLineIndex
    /// slot.
    /// </summary>
    [SerializeField]
    private int firstLineIndex = 2;
    [SerializeField]
    private int secondLineIndex = 1;

    /// <summary>
    /// Holds the running cutscene coroutine; while it is non-null a new trigger entry starts
    /// nothing, and Cutscene clears it as its last step.
    /// </summary>
    private Coroutine cutscene;

    private System.Guid missionGUID;

    private WorldMissionWobblyIslandAncientTrials mission;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (completeTrigger)
        {
            completeTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnteredCompleteTrigger;
        }

        // If the GUID string does not parse, nothing is looked up and no start callback is added,
        // so the hoverboard keeps its scene state.
        if (System.Guid.TryParse(missionGUIDStr, out missionGUID))
        {
            WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
            if (mission)
            {
                OnMissionStarted(mission);
            }

            // A mission that is already completed hides the hoverboard even when no active mission
            // was found above.
            if(UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
            {
                OnSegmentCompleted();
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);
        }
    }

    private void OnSegmentCompleted()
    {
        SetHoverboardActive(false);
    }

    private void OnSegmentNotCompleted()
    {
        SetHoverboardActive(true);
    }

    private void OnMissionStarted(WorldMission mission)
    {
        // The cast leaves the field null for a mission of another type, and in that case nothing
        // changes.
        this.mission = mission as WorldMissionWobblyIslandAncientTrials;
        if (this.mission)
        {
            if (this.mission.HasCompletedTrials())
            {
                OnSegmentCompleted();
            }
            else
            {
                OnSegmentNotCompleted();
            }
        }
    }

    private void OnFirstLocalPlayerEnteredCompleteTrigger(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        // The mission is looked up by type here, not by the GUID field; the null check on cutscene
        // keeps a second entry from starting a parallel cutscene.
        if (mission && mission.HasDeliveredHat() && !mission.HasCompletedTrials())
        {
            if (cutscene == null)
            {
                cutscene = StartCoroutine(Cutscene());
            }
        }
    }

    private void SetHoverboardActive(bool bActive)
    {
        if (hoverboardGameObject)
        {
            hoverboardGameObject.SetActive(bActive);
        }
    }

    private void ResetTextLit()
    {
        if (tableTextRenderer)
        {
            // The getter gives back an array, so the swapped entries take effect only when the
            // array is assigned back below.
            Material[] materials = tableTextRenderer.sharedMaterials;
            materials[firstLineIndex] = nonLitMaterial;
            materials[secondLineIndex] = nonLitMaterial;
            tableTextRenderer.sharedMaterials = materials;
        }
    }

    private void SetTextLit(int index)
    {
        if (tableTextRenderer)
        {
            Material[] materials = tableTextRenderer.sharedMaterials;
            materials[index] = litMaterial;
            tableTextRenderer.sharedMaterials = materials;
        }
    }

    private IEnumerator Cutscene()
    {
        if (!cutsceneRadius)
        {
            yield break;
        }

        // The 1.5 second wait comes before the radius is read, so only players inside the radius
        // at that point join the cutscene.
        yield return new WaitForSeconds(1.5f);

        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true, null);

        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

        if (textCameraFocus)
        {
            yield return textCameraFocus.SetToCamera(controllers, true);
        }

        if (textDialog)
        {
            yield return textDialog.PlayDialogLocally(controllers, OnPlayedTextDialogIndex);
            // Turns both lines back to unlit once the whole dialog has finished.
            ResetTextLit();
        }

        if (hoverboardCameraFocus)
        {
            yield return hoverboardCameraFocus.SetToCamera(controllers, true);
        }

        if (hoverboardUnlockParticle)
        {
            hoverboardUnlockParticle.Play();
            // With the default values the hoverboard is hidden 3.3 seconds after the particle
            // starts, and the trials complete 1.5 seconds after that. Without a particle assigned,
            // the hoverboard is not hidden here.
            yield return new WaitForSeconds(particleTimeLeadingSeconds);
            OnSegmentCompleted();
            yield return new WaitForSeconds(particleTimePostSeconds);
        }

        WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        if (mission)
        {
            mission.CompleteTrials();
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

        cutscene = null;
    }

    private IEnumerator OnPlayedTextDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        // Both lines are cleared first, so each step lights at most one line; steps other than 0
        // and 1 leave both lines unlit.
        ResetTextLit();
        switch(dialogIndex)
        {
            case 0:
                SetTextLit(firstLineIndex);
                break;
            case 1:
                SetTextLit(secondLineIndex);
                break;
        }
        
        yield return null;
    }
}
