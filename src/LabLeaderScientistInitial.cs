/*
 * Plays the leader scientist's first-meeting dialog once. It triggers when the first local player
 * enters while the find-scientists mission is active and the leader talk has not happened. Local
 * players within initialPlayerDistance are gathered and the mission is marked through
 * LeaderInitial. InitialDialogEnumerator then plays the dialog with PlayDialogIndex as a per-line
 * hook that makes the leader NPC wave, moves cameras between the look-at and notepad shots, and
 * finally hands the cameras back. The mission mark is also what LabLeaderScientist checks before
 * offering its follow-up dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LabLeaderScientistInitial : WobblyPlayerCharacterTrigger
{
    /// <summary>
    /// Radius in world units for choosing participants; the scene gizmo draws it.
    /// </summary>
    [SerializeField] private float initialPlayerDistance = 50;
    /// <summary>
    /// GUID string used to find the leader NPC through GUIDComponentManager; a value that does not
    /// parse skips the wave steps.
    /// </summary>
    [SerializeField] private string leaderNPCGUIDStr = "4ec40148-54f4-4e83-9fcf-17554e8504bb";
    [SerializeField, WorldMission] private string findScientistMissionGUIDStr;
    [SerializeField] private MissionDialogScriptableObject initialDialog;
    [SerializeField] private CameraFocusLookAt initialLookAtCamera;
    [SerializeField] private CameraFocusLookAt initialNotepadCamera;

    /// <summary>
    /// Set when the dialog starts; the entry check refuses a second start while it holds a value.
    /// </summary>
    private Coroutine initialDialogCoroutine;

    protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnFirstLocalPlayerEnter(playerCharacter);

        if (Guid.TryParse(findScientistMissionGUIDStr, out Guid guid))
        {
            if (WorldMissionManager.Instance.GetActiveMission(guid) is WorldMissionWobblyIslandFindScientists mission)
            {
                // Each condition blocks a repeat: the mission flag works across entries, and the
                // coroutine handle works within this component.
                if (mission && mission.HasLeaderInitial() == false && initialDialogCoroutine == null)
                {
                    List<PlayerController> nearByControllers = new List<PlayerController>();

                    List<PlayerController> localPlayerControllers = GameInstance.Instance.GetLocalPlayerControllers();
                    for (int i = 0; i < localPlayerControllers.Count; i++)
                    {
                        PlayerController localPlayerController = localPlayerControllers[i];
                        if (localPlayerController)
                        {
                            Transform playerTransform = localPlayerController.GetPlayerTransform();
                            if (playerTransform)
                            {
                                // Inclusive test: with the default radius of 50, a player exactly
                                // 50 units away is included.
                                if ((playerTransform.position - transform.position).magnitude <= initialPlayerDistance)
                                {
                                    nearByControllers.Add(localPlayerController);
                                }
                            }
                        }
                    }


                    // The mission is marked only when there is someone to play to and a dialog
                    // asset exists.
                    if (nearByControllers.Count > 0 && initialDialog)
                    {
                        // Marked before the dialog plays, so a later entry does not restart it
                        // even while the dialog is still running.
                        mission.LeaderInitial();
                        initialDialogCoroutine = StartCoroutine(InitialDialogEnumerator(nearByControllers));
                    }
                }
            }
        }
    }

    private IEnumerator InitialDialogEnumerator(List<PlayerController> nearByControllers)
    {
        yield return initialDialog.PlayDialogLocally(nearByControllers, PlayDialogIndex);

        // Cameras are handed back only when initialLookAtCamera is set, after waiting that shot's
        // duration once more.
        if (initialLookAtCamera)
        {
            yield return new WaitForSeconds(initialLookAtCamera.GetDuration());

            for (int i = 0; i < nearByControllers.Count; i++)
            {
                if (nearByControllers[i])
                {
                    nearByControllers[i].SetOwnerCameraFocusPlayer();
                }
            }
        }
    }

    /// <summary>
    /// Runs the extra step for one dialog index. Index 0 starts the leader waving and shows the
    /// look-at shot, and 2 stops the wave. Index 5 shows the notepad shot and 6 returns to the
    /// look-at shot; other indices do nothing.
    /// </summary>
    private IEnumerator PlayDialogIndex(int dialogIndex, List<PlayerController> localControllers)
    {
        switch (dialogIndex)
        {
            case 0:
                {
                    if (Guid.TryParse(leaderNPCGUIDStr, out Guid npcGUID))
                    {
                        // Takes the first component registered with that GUID; if there is none,
                        // or it has no PlayerNPCController, the wave is skipped.
                        GUIDComponent npcGUIDComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(npcGUID);
                        if (npcGUIDComponent)
                        {
                            PlayerNPCController npcController = npcGUIDComponent.GetComponent<PlayerNPCController>();
                            if (npcController)
                            {
                                npcController.SetAnimation(new NPCAnimation
                                {
                                    bWave = true,
                                }, true, false);
                            }
                        }
                    }

                    if (initialLookAtCamera)
                    {
                        for (int i = 0; i < localControllers.Count; i++)
                        {
                            if (localControllers[i])
                            {
                                localControllers[i].SetOwnerCameraFocus(initialLookAtCamera, true);
                            }
                        }

                        // The returned enumerator finishes only after the shot's own duration has
                        // passed.
                        yield return new WaitForSeconds(initialLookAtCamera.GetDuration());
                    }
                }
                break;
            case 2:
                {
                    if (Guid.TryParse(leaderNPCGUIDStr, out Guid npcGUID))
                    {
                        GUIDComponent npcGUIDComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(npcGUID);
                        if (npcGUIDComponent)
                        {
                            PlayerNPCController npcController = npcGUIDComponent.GetComponent<PlayerNPCController>();
                            if (npcController)
                            {
                                npcController.SetAnimation(new NPCAnimation
                                {
                                    bWave = false,
                                }, false, false);
                            }
                        }
                    }
                }
                break;
            case 5:
                {
                    if (initialNotepadCamera)
                    {
                        for (int i = 0; i < localControllers.Count; i++)
                        {
                            if (localControllers[i])
                            {
                                localControllers[i].SetOwnerCameraFocus(initialNotepadCamera, true);
                            }
                        }

                        yield return new WaitForSeconds(initialNotepadCamera.GetDuration());
                    }
                }
                break;
            case 6:
                {
                    if (initialLookAtCamera)
                    {
                        for (int i = 0; i < localControllers.Count; i++)
                        {
                            if (localControllers[i])
                            {
                                localControllers[i].SetOwnerCameraFocus(initialLookAtCamera, true);
                            }
                        }

                        yield return new WaitForSeconds(initialLookAtCamera.GetDuration());
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Shows the participation radius in the editor.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, initialPlayerDistance);
    }
}
