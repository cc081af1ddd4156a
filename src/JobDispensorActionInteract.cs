/*
 * Links an interaction to a job dispensor identified by a GUID. Start parses that GUID, subscribes
 * to the manager's assign and unassign events, and either binds to a matching dispensor it finds
 * or hides the object until one is assigned. While bound, the job marker's visibility follows
 * whether the dispensor may give out jobs. Interacting quits the current job, plays a not-active
 * dialog, requests a job directly, or plays a dialog and then requests a job.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

[DisallowMultipleComponent]
public class JobDispensorActionInteract : ActionInteract
{
    [SerializeField]
    private JobDispensorBehaviour jobDispensorBehaviour;

    [SerializeField]
    private string jobDispensorGUID;

    [SerializeField]
    private JobMarker jobMarker;

    [SerializeField]
    private MissionDialogScriptableObject dialogData;
    [SerializeField]
    private MissionDialogScriptableObject notActiveDialogData;

    private Guid dispensorGUID;

    private void Start()
    {
        // A bad GUID string is only logged; start-up carries on.
        if (!Guid.TryParse(jobDispensorGUID, out dispensorGUID))
        {
            Debug.LogError("Job Dispensor GUID is not in the correct format", gameObject);
        }
        JobDispensorManager.Instance.onAssigned += OnJobDispensorAssigned;
        JobDispensorManager.Instance.onUnassigned += OnJobDispensorUnassigned;
        JobDispensorBehaviour foundDispensor = JobDispensorManager.Instance.FindJobDispensorByGUID(dispensorGUID);
        if(foundDispensor)
        {
            OnJobDispensorAssigned(foundDispensor);
        }
        else
        {
            // The object stays subscribed while hidden, so a later assignment of the matching
            // dispensor makes it active again.
            gameObject.SetActive(false);
        }
    }

    private void OnJobDispensorAssigned(JobDispensorBehaviour jobDispensorBehaviour)
    {
        // The events fire for every dispensor, so only the one with the matching GUID is accepted.
        if (jobDispensorBehaviour && jobDispensorBehaviour.GetGUID() == dispensorGUID)
        {
            this.jobDispensorBehaviour = jobDispensorBehaviour;
            OnJobDispensorStart(jobDispensorBehaviour);
            gameObject.SetActive(true);
        }
    }

    private void OnJobDispensorUnassigned(JobDispensorBehaviour jobDispensorBehaviour)
    {
        if (jobDispensorBehaviour && jobDispensorBehaviour.GetGUID() == dispensorGUID)
        {
            OnJobDispensorEnd(jobDispensorBehaviour);
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Unsubscribes from the manager if it still exists, then runs the unassign path for a bound
    /// dispensor so its change handler is removed as well.
    /// </summary>
    private void OnDestroy()
    {
        if(JobDispensorManager.InstanceExists)
        {
            JobDispensorManager.Instance.onAssigned -= OnJobDispensorAssigned;
            JobDispensorManager.Instance.onUnassigned -= OnJobDispensorUnassigned;
        }

        if(jobDispensorBehaviour)
        {
            OnJobDispensorUnassigned(jobDispensorBehaviour);
        }
    }

    private void OnJobDispensorStart(JobDispensorBehaviour jobDispensorBehaviour)
    {
        jobDispensorBehaviour.onAllowedDispenseChanged += OnJobDispensorVisibleChanged;

        // Called once right away so the marker matches the current state before any change event
        // arrives.
        OnJobDispensorVisibleChanged(jobDispensorBehaviour.IsAllowedDispenseJob());
    }
    private void OnJobDispensorEnd(JobDispensorBehaviour jobDispensorBehaviour)
    {
        jobDispensorBehaviour.onAllowedDispenseChanged -= OnJobDispensorVisibleChanged;
    }

    private void OnJobDispensorVisibleChanged(bool bAllowedDispenseJob)
    {
        if(jobMarker)
        {
            jobMarker.SetGlobalVisible(bAllowedDispenseJob);
        }
    }

    /// <summary>
    /// Checks run in order: a player already on a job asks to quit; otherwise a dispensor that is
    /// not dispensing plays the not-active dialog; otherwise, with no dialog, a job is requested
    /// directly; otherwise the dialog plays first and a job is requested when it finishes.
    /// </summary>
    protected override void OnInteract(PlayerController playerController)
    {
        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
        if(playerControllerEmployment)
        {
            if(playerControllerEmployment.IsAlreadyOnAJob())
            {
                playerControllerEmployment.RequestQuitJob();
            }
            else if(jobDispensorBehaviour && !jobDispensorBehaviour.IsAllowedDispenseJob())
            {
                HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(InteractDialog(notActiveDialogData, playerController));
            }
            else if(dialogData == null)
            {
                if (jobDispensorBehaviour)
                {
                    jobDispensorBehaviour.RequestJob(playerController);
                }
            }
            else
            {
                // The callback receives the player, and the job is requested only if both the
                // player and the dispensor still exist.
                HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(InteractDialog(dialogData, playerController, x => 
                {
                    if (jobDispensorBehaviour && x)
                    {
                        jobDispensorBehaviour.RequestJob(playerController);
                    }
                }));
            }
        }
    }

    /// <summary>
    /// Does nothing, not even the callback, when the dialog data or the player is missing. If the
    /// player is already in a cutscene, the dialog is skipped but onComplete still runs. Otherwise
    /// a cutscene is started, the lines play if this object is active, and the cutscene is stopped
    /// before onComplete.
    /// </summary>
    IEnumerator InteractDialog(MissionDialogScriptableObject dialogData, PlayerController playerController, System.Action<PlayerController> onComplete = null)
    {
        if (dialogData != null && playerController)
        {
            List<PlayerController> dialogPlayers = new() { playerController };
            if (WorldMissionManager.Instance)
            {
                if(WorldMissionManager.Instance.IsPlayingCutscene(playerController))
                {
                    onComplete?.Invoke(playerController);
                    yield break;
                }
                WorldMissionManager.Instance.StartCutscene(this, playerController, false, false);
            }
            if (gameObject.activeInHierarchy)
            {
                yield return dialogData.PlayDialogLocally(dialogPlayers);
            }
            if (WorldMissionManager.Instance)
            {
                WorldMissionManager.Instance.StopCutscene(this, playerController);
            }
            onComplete?.Invoke(playerController);
        }
    }

    /// <summary>
    /// Binds the dispensor here if it has not been bound yet. When not-active dialog data is
    /// assigned, any non-null player may interact. Otherwise, if the marker is hidden for this
    /// player, the interaction is available only if their current job allows quitting. If the
    /// marker is visible, or there is no marker, it is available when the dispensor exists and may
    /// give out jobs.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!playerController)
        {
            return false;
        }

        if(!jobDispensorBehaviour)
        {
            jobDispensorBehaviour = JobDispensorManager.Instance.FindJobDispensorByGUID(dispensorGUID);
        }

        if(notActiveDialogData)
        {
            return true;
        }
        
        if(jobMarker && !jobMarker.IsVisible(playerController))
        {
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
            if (playerControllerEmployment)
            {
                JobMission currentJob = playerControllerEmployment.GetActiveJob();
                if (currentJob)
                {
                    return currentJob.IsAllowedToQuit();
                }
            }
        }
        else
        {
            return jobDispensorBehaviour && jobDispensorBehaviour.IsAllowedDispenseJob();
        }
        return false;
    }
}
