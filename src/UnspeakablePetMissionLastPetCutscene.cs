/*
 * Plays a one-time cutscene that completes the mission. StartCutscene runs a coroutine that drops
 * players already in a cutscene and points each remaining player's camera at cameraFocus for its
 * duration. It then plays the timeline, restores each player's previous camera and completes the
 * active mission. The object deactivates itself when done, or at Start if the mission is already
 * completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

[DisallowMultipleComponent]
public class UnspeakablePetMissionLastPetCutscene : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string missionGUIDStr;

    [SerializeField]
    private PlayableDirector playableDirector;
    [SerializeField]
    private CameraFocusLookAt cameraFocus;

    [SerializeField]
    [FMODUnity.EventRef]
    private string timelineSound = "event:/Objects/Objects_Unspeakable_Unlock";

    private Coroutine coroutine;

    private void Start()
    {
        if (Guid.TryParse(missionGUIDStr, out Guid worldMissionGUID) &&
            UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(worldMissionGUID))
        {
            // cutscene already played
            gameObject.SetActive(false);
        }
    }

    public void AnimationEvent_PlayTimelineSound()
    {
        // Plays the event once at this object's position, unless the event path is empty.
        if (!string.IsNullOrEmpty(timelineSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(timelineSound, transform.position);
        }
    }

    public void StartCutscene(List<PlayerController> controllers)
    {
        // A second call while playing is ignored, along with its controller list.
        if (coroutine != null)
        {
            return;
        }

        coroutine = StartCoroutine(PlayCutscene(controllers));
    }

    private IEnumerator PlayCutscene(List<PlayerController> controllers)
    {
        // Mutates the caller's list. If nobody remains, the object deactivates without completing
        // the mission.
        controllers.RemoveAll((PlayerController x) => UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(x));
        if (controllers.Count > 0)
        {
            yield return PlayCutscene_Internal(controllers);
        }

        coroutine = null;
        gameObject.SetActive(false);
    }

    private IEnumerator PlayCutscene_Internal(List<PlayerController> controllers)
    {
        // Filled only when cameraFocus is set; otherwise the restore loop skips every player.
        Dictionary<PlayerController, CameraFocus> previousCameras = new Dictionary<PlayerController, CameraFocus>();
        if (cameraFocus)
        {
            for (int i = 0; i < controllers.Count; i++)
            {
                previousCameras.Add(controllers[i], controllers[i].GetCurrentCameraFocus());
                controllers[i].SetOwnerCameraFocus(cameraFocus, true);
            }

            yield return new WaitForSeconds(cameraFocus.GetDuration());
        }

        if (playableDirector)
        {
            playableDirector.Play();
            // Waits the timeline's length, in seconds, cast from double.
            yield return new WaitForSeconds((float)playableDirector.duration);
        }

        for (int i = 0; i < controllers.Count; i++)
        {
            // This local cameraFocus shadows the field. Destroyed controllers are skipped, and a
            // null previous focus falls back to the player's own camera.
            if (controllers[i] && previousCameras.TryGetValue(controllers[i], out CameraFocus cameraFocus))
            {
                if (cameraFocus)
                {
                    controllers[i].SetOwnerCameraFocus(cameraFocus, true);
                }
                else
                {
                    controllers[i].SetOwnerCameraFocusPlayer();
                }
            }
        }

        // The mission completes only after cameras are restored, and only if it is still active
        // and of the expected type.
        if (Guid.TryParse(missionGUIDStr, out Guid worldMissionGUID))
        {
            WorldMissionWobblyIslandUnspeakablePet mission =
            UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(worldMissionGUID) as WorldMissionWobblyIslandUnspeakablePet;
            if (mission)
            {
                mission.CompleteMission();
            }
        }
    }
}
