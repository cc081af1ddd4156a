/*
 * Plays a short camera-and-music cutscene for players entering the platform room while a steering
 * wheel, found by GUID, lies near a set spot and the basement mission still needs it. The server
 * reacts to character trigger entries and looks up every GUIDComponent with the wheel GUID. If one
 * lies within wheelMaxCutsceneRadius of wheelSupposeTransform, it sends a play RPC for each player
 * controller in the cutscene radius. The receiving client checks mission state and plays the
 * cutscene at most once per controller. One music instance is shared by overlapping cutscenes and
 * released on completion or destroy.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

public class JellyManBasementMissionSteeringWheelPlatformCutscene : HawkNetworkBehaviour {
    byte RPC_CLIENT_PLAY_CUTSCENE;

    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private float wheelMaxCutsceneRadius = 5f;
    
    [SerializeField]
    private CameraFocusTransition wheelCamera;
    [SerializeField][EventRef]
    private string cutsceneSound = "event:/Music/Stings/JellyManBasement_EnterPlatformRoom_1";
    [SerializeField]
    private string wheelGUIDStr;
    [SerializeField]
    private Transform wheelSupposeTransform;

    private EventInstance cutsceneInstance;
    
    /// <summary>
    /// Controllers that already saw the cutscene on this peer; it is never cleared, so each
    /// controller sees it once per lifetime of this object.
    /// </summary>
    private List<PlayerController> playedControllers = new List<PlayerController>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_CUTSCENE = networkObject.RegisterRPC(ClientPlayCutscene);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);
        characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        if (cutsceneInstance.isValid()) {
            cutsceneInstance.stop(STOP_MODE.IMMEDIATE);
            cutsceneInstance.release();
        }
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter) {
        System.Guid steeringWheelGuid;
        if(System.Guid.TryParse(wheelGUIDStr, out steeringWheelGuid)) {
            List<GUIDComponent> placedWheels = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(steeringWheelGuid);
            if (placedWheels != null) {
                foreach (var placedWheel in placedWheels) {
                    // Example: with radius 5, a wheel 4 units from the spot triggers the RPCs, and
                    // one 6 units away does not.
                    if (placedWheel && wheelSupposeTransform && Vector3.Distance(placedWheel.transform.position, wheelSupposeTransform.position) <= wheelMaxCutsceneRadius) {
                        List<PlayerController> potentialControllers = cutsceneRadius.GetPlayerControllers(bLocalOnly: false);
                        for (int i = 0; i < potentialControllers.Count; i++) {
                            // The payload is the controller's own network id, so the owning client
                            // knows which of its local players to play for.
                            networkObject.SendRPC(RPC_CLIENT_PLAY_CUTSCENE, potentialControllers[i].networkObject.GetOwner(), potentialControllers[i].networkObject.GetNetworkID());
                        }
                        // Stops after the first matching wheel, so several nearby wheels still
                        // send only one round of RPCs.
                        return;
                    }
                }
            }
        }
    }

    private IEnumerator Cutscene(PlayerController playerController) {
        List<PlayerController> controllers = new List<PlayerController>() { playerController };
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

        // Overlapping cutscenes reuse the running instance, and the first one to finish stops it
        // for all.
        if (!cutsceneInstance.isValid()) {
            cutsceneInstance = RuntimeManager.CreateInstance(cutsceneSound);
            cutsceneInstance.start();
        }

        if(wheelCamera) {
            yield return wheelCamera.SetToCamera(controllers);
        }

        // Holds the camera for 3 seconds after the transition completes.
        yield return new WaitForSeconds(3f);

        if(cutsceneInstance.isValid()) {
            cutsceneInstance.stop(STOP_MODE.ALLOWFADEOUT);
            cutsceneInstance.release();
            // Clearing the handle makes isValid false, so the next cutscene creates a new
            // instance.
            cutsceneInstance.clearHandle();
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
    }

    void ClientPlayCutscene(HawkNetReader reader, HawkRPCInfo info) {
        WorldMissionWobblyIslandJellyManBasement jellyMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        if(jellyMission && !jellyMission.HasPlacedSteeringWheel() && jellyMission.IsJellyCarBuilt()) {
            PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
            // Skips controllers that already played it here or are in another cutscene.
            if(playerController && !playedControllers.Contains(playerController) && !UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController)) {
                playedControllers.Add(playerController);
                StartCoroutine(Cutscene(playerController));
            }
        }
    }

    private void OnDrawGizmosSelected() {
        if(wheelSupposeTransform) {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(wheelSupposeTransform.position, wheelMaxCutsceneRadius);
        }
    }
}
