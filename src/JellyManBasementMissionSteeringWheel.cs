/*
 * Detects when the steering wheel object enters a trigger volume for the jelly man basement
 * mission, and runs the placement and completion cutscenes for players nearby. When a collider
 * whose asset id matches the wheel prefab enters the trigger, a check RPC goes to the owner of
 * each player controller in the cutscene radius. A client with local players in range, a built
 * jelly car and no wheel placed yet starts the placement cutscene and hides the wheel. It then
 * sends a confirm RPC so the server and other peers hide and destroy that wheel. Mission state
 * comes from the basement mission delivered through the mission manager's start callback, and
 * cutsceneCoroutine stops a second cutscene from starting while one runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using HawkNetworking;

public class JellyManBasementMissionSteeringWheel : HawkNetworkSubBehaviour {
    /// <summary>
    /// Ids returned by RegisterRPCs: the check RPC goes to player owners, and the confirm RPC goes
    /// to the server and the other peers.
    /// </summary>
    byte RPC_CLIENT_CHECK_STEERING_WHEEL;
    byte RPC_SERVER_CONFIRM_STEERING_WHEEL;

    [SerializeField][WorldMission]
    private string jellyManBasementMissionGuidStr;
    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private DynamicObject steeringWheelPrefab;
    [SerializeField]
    private CameraFocusTransition jellyManCamera;
    [SerializeField]
    private GameObject steerWheelGameObject;
    [SerializeField]
    private MissionDialogScriptableObject completedDialog;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private GameObject depositRenderer;

    /// <summary>
    /// Set while a placement or post-placement cutscene runs and reset to null at the end of both
    /// coroutines; every entry point that starts a cutscene returns early while it is set.
    /// </summary>
    private Coroutine cutsceneCoroutine;

    private System.Guid missionGUID;
    private WorldMissionWobblyIslandJellyManBasement mission;
    /// <summary>
    /// Together with previousTime this debounces the trigger, so the same wheel bouncing in and out
    /// within 0.3 seconds sends only one round of check RPCs.
    /// </summary>
    private HawkNetworkBehaviour previousBehaviour;
    private float previousTime;
    public override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK_STEERING_WHEEL = networkObject.RegisterRPC(ClientCheckSteeringWheel);
        RPC_SERVER_CONFIRM_STEERING_WHEEL = networkObject.RegisterRPC(ServerConfirmSteeringWheel);
    }

    public override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEntered);
        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;

        // If the string does not parse, mission stays null, so the client check and the
        // local-enter replay never pass their mission conditions.
        if(System.Guid.TryParse(jellyManBasementMissionGuidStr, out missionGUID)) {
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
            if(activeMission) {
                OnMissionStarted(activeMission);
            } else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID) && steerWheelGameObject) {
                steerWheelGameObject.SetActive(true);
            }
            // Registered whatever the current state, so a later mission start also goes through
            // OnMissionStarted.
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);
        }
    }

    private void OnDestroy() {
        // Removal is skipped when the manager singleton no longer exists.
        if (UnitySingleton<WorldMissionManager>.InstanceExists) {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter) {
        // Replays only the post-placement part for local players when the wheel is already placed
        // and no cutscene is running here.
        if (mission && mission.HasPlacedSteeringWheel() && cutsceneCoroutine == null) {
            List<PlayerController> potentialControllers = cutsceneRadius.GetPlayerControllers(bLocalOnly: true);
            cutsceneCoroutine = StartCoroutine(CutscenePlacedWheelPost(potentialControllers));
        }
    }

    private void OnMissionStarted(WorldMission worldMission) {
        // The `as` cast yields null for any other mission type; the later checks rely on mission
        // being truthy.
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
        if (steerWheelGameObject) {
            steerWheelGameObject.SetActive(mission.HasPlacedSteeringWheel());
        }
        // Event hooks are added only after this point, so a car built before this start is handled
        // here directly.
        if(mission.IsJellyCarBuilt()) {
            OnJellyCarBuilt();
        }
        HookMissionCallbacks();
    }

    private void HookMissionCallbacks() {
        if(mission) {
            mission.onJellyCarBuilt += OnJellyCarBuilt;
            mission.onSteeringWheelPlaced += OnSteeringWheelPlaced;
        }
    }

    private void UnhookMissionCallbacks() {
        if (mission) {
            mission.onJellyCarBuilt -= OnJellyCarBuilt;
            mission.onSteeringWheelPlaced -= OnSteeringWheelPlaced;
        }
    }

    private void OnSteeringWheelPlaced() {
        if (depositRenderer) {
            depositRenderer.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the deposit marker only while the car is built and the wheel is not yet placed. For
    /// example, built and not placed shows it, and after placement both this method and
    /// OnSteeringWheelPlaced hide it.
    /// </summary>
    private void OnJellyCarBuilt() {
        if(depositRenderer && mission) {
            depositRenderer.SetActive(!mission.HasPlacedSteeringWheel() && mission.IsJellyCarBuilt());
        }
    }

    private void OnTriggerEventEntered(ColliderTriggerEvent triggerEvent, Collider collider) {
        // The behaviour is taken from the collider or a parent, and its asset id is compared with
        // the prefab's so only wheel instances count.
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if(networkBehaviour && steeringWheelPrefab.GetAssetId() == networkBehaviour.GetAssetId()) {
            //if the previous behaviour was the same as this one, and the time since then was less than 0.3, ignore
            if(previousBehaviour != networkBehaviour || Time.time - previousTime >= 0.3f) {
                previousBehaviour = networkBehaviour;
                previousTime = Time.time;

                //check all potential clients
                List<PlayerController> playerControllers = cutsceneRadius.GetPlayerControllers(bLocalOnly: false);
                for(int i = 0; i < playerControllers.Count; ++i) {
                    // Each RPC carries the wheel's network id to the owner of that controller. An
                    // owner with several players in range gets several RPCs, and cutsceneCoroutine
                    // on the receiver blocks the repeats.
                    networkObject.SendRPC(RPC_CLIENT_CHECK_STEERING_WHEEL, playerControllers[i].networkObject.GetOwner(), networkBehaviour.networkObject.GetNetworkID());
                }
            }
        }
    }

	/// <summary>
	/// Records the placement and shows the wheel, ends that first cutscene, then runs the
	/// post-placement cutscene inside the same coroutine so cutsceneCoroutine stays set the whole
	/// time.
	/// </summary>
	IEnumerator CutscenePlacedWheel(List<PlayerController> localPlayers) {
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localPlayers, false, false);

        if (mission) {
            mission.PlacedSteeringWheel();
            if(steerWheelGameObject) {
                steerWheelGameObject.SetActive(true);
            }
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localPlayers);

        // Yielding an IEnumerator runs the nested routine to its end before continuing; that
        // routine clears cutsceneCoroutine itself as well.
        yield return CutscenePlacedWheelPost(localPlayers);
        cutsceneCoroutine = null;
    }

    IEnumerator CutscenePlacedWheelPost(List<PlayerController> localPlayers) {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localPlayers, false, false);

        if (mission) {
            mission.PlayJellyCarCutscene();
        }

        if (jellyManCamera) {
            // The camera transition finishes before the wait on the car cutscene begins.
            yield return jellyManCamera.SetToCamera(localPlayers);
        }

        // Blocks until the jelly car cutscene started above has finished.
        yield return new WaitUntil(() => mission && !mission.IsPlayingJellyCarCutscene());

        if(completedDialog) {
            yield return completedDialog.PlayDialogLocally(localPlayers);
        }

        if (mission) {
            mission.CompleteMission(false);
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localPlayers);

        cutsceneCoroutine = null;
    }

    void ClientCheckSteeringWheel(HawkNetReader reader, HawkRPCInfo info) {
        // Only one cutscene at a time runs on this peer, even if several check RPCs arrive for its
        // players.
        if (cutsceneCoroutine != null) {
            return;
        }

        List<PlayerController> localPlayersInArea = cutsceneRadius.GetPlayerControllers(bLocalOnly: true);

        // The wheel id is read only when all conditions hold, because nothing else in the payload
        // is needed otherwise.
        if (localPlayersInArea.Count > 0 && mission && mission.IsJellyCarBuilt() && !mission.HasPlacedSteeringWheel()) {
            uint steeringWheelID = reader.ReadUInt32();
            cutsceneCoroutine = StartCoroutine(CutscenePlacedWheel(localPlayersInArea));
            HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(steeringWheelID);
            if (networkBehaviour) {
                // Hides this peer's copy at once so the wheel vanishes before the confirm RPC is
                // handled elsewhere.
                networkBehaviour.gameObject.SetActive(false);
            }

            // This client already hid the wheel locally, so the confirm goes to the server and the
            // remaining peers.
            networkObject.SendRPC(RPC_SERVER_CONFIRM_STEERING_WHEEL, RPCRecievers.Server | RPCRecievers.Others, steeringWheelID);
        }
    }

    /// <summary>
    /// Re-checks the asset id, because the id arrives over the network, then hides the wheel at
    /// once and calls its network object's Destroy with 1f.
    /// </summary>
    void ServerConfirmSteeringWheel(HawkNetReader reader, HawkRPCInfo info) {
        uint steeringWheelID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(steeringWheelID);
        if(networkBehaviour && steeringWheelPrefab.GetAssetId() == networkBehaviour.GetAssetId()) {
            networkBehaviour.gameObject.SetActive(false);
            networkBehaviour.networkObject.Destroy(1f);
        }
    }
}
