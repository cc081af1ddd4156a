/*
 * Plays a one-time local cutscene when a local player enters the trigger after the engine is
 * placed and the jellies are delivered, as long as the delivered-jellies dialog has not yet
 * played. The cutscene moves to the jelly man camera and plays the dialog. A per-index callback
 * switches cameras and, at the chute step, asks the spawner for a jelly. The mission is marked as
 * having played the dialog only if local players were in range.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class JellyManBasementMissionCollectedJellies : HawkNetworkSubBehaviour {
    [SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private MissionDialogScriptableObject collectedJelliesDialog;
    [SerializeField]
    private CameraFocusTransition jellyManCamera;
    [SerializeField]
    private CameraFocusTransition basementChuteCamera;
    [SerializeField]
    private CameraFocusTransition conveyerBeltCamera;
    [SerializeField]
    private JellyManBasementMissionJellySpawner jellySpawner;

    /// <summary>
    /// Non-null while the cutscene runs, which blocks a second start from repeated trigger entries;
    /// the coroutine clears it as it finishes.
    /// </summary>
    private Coroutine jelliesDeliveredCutsceneCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandJellyManBasement jellyManBasementMisson = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType< WorldMissionWobblyIslandJellyManBasement>();
        // The mission is looked up on every entry rather than cached, so it works whether or not a
        // mission was active when this component started.
        if (jellyManBasementMisson && jellyManBasementMisson.HasPlacedEngine() && jellyManBasementMisson.HasDeliveredJellys() && !jellyManBasementMisson.HasPlayedJellysDeliveredDialog() && jelliesDeliveredCutsceneCoroutine == null) {
            jelliesDeliveredCutsceneCoroutine = StartCoroutine(JelliesDeliveredCutscene());
        }
    }

    private IEnumerator JelliesDeliveredCutscene()
    {
        // Without a radius, the coroutine only clears its handle and the mission is never marked,
        // so a later entry can try again.
        if (cutsceneRadius)
        {
            List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);

            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers);

            if (jellyManCamera) {
                yield return jellyManCamera.SetToCamera(controllers, true);
            }

            yield return collectedJelliesDialog.PlayDialogLocally(controllers, PlayedCollectedJelliesDialogIndex);

            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

            // With nobody local in range, the dialog is left unplayed so a later entry replays it.
            if (controllers.Count > 0) {
                WorldMissionWobblyIslandJellyManBasement mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
                if (mission) {
                    mission.PlayedJellysDeliveredDialog();
                }
            }
        }

        jelliesDeliveredCutsceneCoroutine = null;
    }

    /// <summary>
    /// Called by PlayDialogLocally with the dialog index; indices other than 1–3 do nothing. Index
    /// 1 shows the chute, requests a jelly and waits 2 s so the drop can be seen.
    /// </summary>
    private IEnumerator PlayedCollectedJelliesDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        switch (dialogIndex) {
            case 1:
                if (basementChuteCamera) {
                    yield return basementChuteCamera.SetToCamera(controllers, true);
                }

                if (jellySpawner) {
                    jellySpawner.ServerRequestJelly();
                }

                yield return new WaitForSeconds(2.0f);
                break;
            case 2:
                if (conveyerBeltCamera) {
                    yield return conveyerBeltCamera.SetToCamera(controllers, true);
                }
                break;
            case 3:
                if (jellyManCamera) {
                    yield return jellyManCamera.SetToCamera(controllers, true);
                }
                break;
        }

        yield break;
    }
}
