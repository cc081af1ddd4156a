/*
 * Checks the combination entered on a set of ObservatoryMachine dials and plays the outcome.
 * ServerCheck works only on the server and broadcasts an RPC to every peer, including the host,
 * and each peer then evaluates its own dials in ClientCheck. Once the mission intro has played, a
 * wrong combination plays a failure sound. A correct combination that is not yet recorded plays a
 * success sound and starts a cutscene for local players within the radius. The dialog callback
 * turns the cameras to the screen and calls OnCorrectCodes, and LocalPlayCorrect calls it again
 * after the cutscene; its coroutine handle prevents overlapping runs.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ObservatoryMachineManager : HawkNetworkBehaviour
{
    [SerializeField]
    private float playerDistanceRadius = 100f;

    [SerializeField, EventRef]
    private string correctCodeSound = "event:/Objects/ObservatoryMission/Objects_ObservatoryMission_CorrectCode";

    [SerializeField, EventRef]
    private string wrongCodeSound = "event:/Objects/ObservatoryMission/Objects_ObservatoryMission_WrongCode";

    private byte RPC_CLIENT_CHECK;

    [SerializeField]
    private ObservatoryMachine[] machines = null;

    [SerializeField]
    private MissionDialogScriptableObject correctDialog = null;
    [SerializeField]
    private CameraFocusTransition npcCameraFocus = null;
    [SerializeField]
    private CameraFocusTransition screenCameraFocus = null;
    private Coroutine localPlayCorrectCoroutine = null;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK = networkObject.RegisterRPC(ClientCheck);
    }

    public void ServerCheck()
    {
        if (networkObject is null || !networkObject.IsServer()) return;
        // All includes the server itself, so the host also runs ClientCheck.
        networkObject.SendRPC(RPC_CLIENT_CHECK, RPCRecievers.All);
    }

    private IEnumerator LocalPlayCorrect(List<PlayerController> nearByControllers)
    {
        // OnPlayedDialogIndex is passed in as the per-index callback for this cutscene.
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, nearByControllers, npcCameraFocus, correctDialog, OnPlayedDialogIndex);
        // Only a peer that had nearby local players records the correct codes here.
        if(nearByControllers.Count > 0)
        {
            WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
            if(observatoryMission)
            {
                observatoryMission.OnCorrectCodes();
            }
        }

        // Clearing the handle lets ClientCheck start the success cutscene again.
        localPlayCorrectCoroutine = null;
    }
    private IEnumerator OnPlayedDialogIndex(int playedIndex, List<PlayerController> localControllers)
    {
        switch(playedIndex)
        {
            // At dialog index 4, every local player's camera is turned to the screen before the
            // mission is updated.
            case 4:
                {
                    if(screenCameraFocus)
                    {
                        for(int i = 0; i < localControllers.Count; i++)
                        {
                            PlayerController playerController = localControllers[i];
                            playerController.SetOwnerCameraFocus(screenCameraFocus);
                        }
                        // Wait out the focus transition's duration before the dialog continues.
                        yield return new WaitForSeconds(screenCameraFocus.GetDuration());
                    }

                    if (localControllers.Count > 0)
                    {
                        WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
                        if (observatoryMission)
                        {
                            observatoryMission.OnCorrectCodes();
                            // Hold the dialog for 1.5 seconds after the mission is told the codes
                            // are correct.
                            yield return new WaitForSeconds(1.5f);
                        }
                    }

                }
                break;
        }
    }
    private void ClientCheck(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bCorrect = true;
        // Null entries are skipped and so count as correct, which means an empty array also gives
        // bCorrect true.
        for (int i = 0; i < machines.Length; ++i)
        {
            if (machines[i] && !machines[i].IsCorrect())
            {
                bCorrect = false;
                break;
            }
        }

        WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();
        if (observatoryMission && observatoryMission.HasPlayedIntro())
        {
            if (bCorrect)
            {
                // Skip when the codes are already recorded or a success cutscene is running, so
                // repeated checks cannot restart it.
                if (!observatoryMission.HasDoneCorrectCodes() && localPlayCorrectCoroutine == null)
				{
                    List<PlayerController> nearbyPlayerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerDistanceRadius, true);
                    localPlayCorrectCoroutine = StartCoroutine(LocalPlayCorrect(nearbyPlayerControllers));
                    if(!string.IsNullOrEmpty(correctCodeSound))
                    {
                        RuntimeManager.PlayOneShot(correctCodeSound, transform.position);
                    }
				}
            }
            else if (!string.IsNullOrEmpty(wrongCodeSound))
            {
                RuntimeManager.PlayOneShot(wrongCodeSound, transform.position);
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        // Visualizes the radius used to gather nearby players for the cutscene.
        Gizmos.DrawWireSphere(transform.position, playerDistanceRadius);
    }
}
