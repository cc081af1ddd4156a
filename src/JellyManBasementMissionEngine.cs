/*
 * Handles placing the engine in the basement car. When a networked object with the dynamic engine
 * prefab's asset id enters the trigger, this peer sends a check RPC, carrying the engine's network
 * id, to the owner of each player controller in range. A receiving client that is past the engine
 * room intro, has not placed the engine and has local players nearby plays the engine cutscene. It
 * then asks the server to destroy the dropped engine. The cutscene marks the engine placed, shows
 * it in the car and plays follow-up dialog with camera moves.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class JellyManBasementMissionEngine : HawkNetworkSubBehaviour {
    /// <summary>
    /// RPC ids assigned in RegisterRPCs: check goes to controller owners, confirm goes to the
    /// server.
    /// </summary>
    private byte RPC_CLIENT_CHECK_ENGINE;
    private byte RPC_SERVER_CONFIRM_ENGINE;

    [SerializeField, WorldMission]
    private string jellyBasementMissionGUIDStr;
    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private DynamicObject dynamicEnginePrefab;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private GameObject placedEngineGameObject;
    [SerializeField]
    private CameraFocusTransition engineCamera;
    [SerializeField]
    private CameraFocusTransition jellyManCamera;
    [SerializeField]
    private CameraFocusTransition jellyManCameraHard;
    [SerializeField, EventRef]
    private string placedEngineSound = "event:/Music/Stings/JellyManBasement_TaskComplete_Sting_1";
    [SerializeField]
    private MissionDialogScriptableObject postEngineDialog;
    [SerializeField]
    private GameObject placementEngineGameObject;
    [SerializeField]
    private BaseParticle vanishParticle;
    [SerializeField]
    private CameraFocusTransition chuteInHouseCamera;

    private System.Guid jellyBasementMissionGUID;
    private WorldMissionWobblyIslandJellyManBasement mission;
    private Coroutine engineCutsceneCoroutine;
    private HawkNetworkBehaviour previousBehaviour;
    /// <summary>
    /// previousBehaviour and previousTime debounce repeated trigger entries by the same engine
    /// object.
    /// </summary>
    private float previousTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CHECK_ENGINE = networkObject.RegisterRPC(ClientCheckEngine);
        RPC_SERVER_CONFIRM_ENGINE = networkObject.RegisterRPC(ServerConfirmEngine);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Both checks below can run: an active mission sets up state, and a completed one also
        // shows the placed engine.
        if (System.Guid.TryParse(jellyBasementMissionGUIDStr, out jellyBasementMissionGUID)) {
            // Hook up mission callbacks
            WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementMissionGUID);
            if (activeMission) {
                OnMissionStarted(activeMission);
            }
            // Already completed mission
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(jellyBasementMissionGUID)) {
                // Completion only shows the placed engine; mission stays null unless a mission was
                // also active, so ClientCheckEngine ignores requests.
                OnMissionCompleted();
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementMissionGUID, OnMissionStarted);
        }

        triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEnter);
    }

    private void OnTriggerEventEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour && networkBehaviour.GetAssetId() == dynamicEnginePrefab.GetAssetId()) {
            // Prevent duplicate messages
            if (previousBehaviour != networkBehaviour || Time.time - previousTime >= 0.5f) {
                previousTime = Time.time;
                previousBehaviour = networkBehaviour;

                // One request goes per controller in range. A peer owning two nearby controllers
                // gets two, and the second is dropped because engineCutsceneCoroutine is already
                // set.
                List<PlayerController> nearbyControllers = cutsceneRadius.GetPlayerControllers(false);
                for (int i = 0; i < nearbyControllers.Count; ++i) {
                    // Request objective
                    networkObject.SendRPC(RPC_CLIENT_CHECK_ENGINE, nearbyControllers[i].networkObject.GetOwner(), networkBehaviour.networkObject.GetNetworkID());
                }
            }
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists) {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementMissionGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    /// <summary>
    /// Shows or hides the car's engine from saved progress, then shows the placement preview if the
    /// intro already played.
    /// </summary>
    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;

        // Placed the engine already
        if (mission.HasPlacedEngine()) {
            OnPlaceEngine();
        }
        else {
            OnUnplacedEngine();
        }

        // Initial cutscene has played in basement (near the start)
        if (mission.HasCompletedEngineRoomIntro()) {
            OnEngineRoomIntroPlayed();
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission) {
            mission.onEngineRoomIntroPlayed += OnEngineRoomIntroPlayed;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission) {
            mission.onEngineRoomIntroPlayed -= OnEngineRoomIntroPlayed;
        }
    }

    /// <summary>
    /// The placement preview appears only while the engine is still unplaced, so replaying the
    /// intro event after placement leaves it hidden.
    /// </summary>
    private void OnEngineRoomIntroPlayed()
    {
        // Show it in scene so user knows about it!
        if (mission && !mission.HasPlacedEngine() && placementEngineGameObject) {
            placementEngineGameObject.gameObject.SetActive(true);
        }
    }

    private void OnMissionCompleted()
    {
        OnPlaceEngine();
    }

    private void OnPlaceEngine()
    {
        if (placedEngineGameObject) {
            placedEngineGameObject.SetActive(true);
        }
    }

    private void OnUnplacedEngine()
    {
        if (placedEngineGameObject) {
            placedEngineGameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The mission is only marked placed after the engine camera transition finishes;
    /// engineCutsceneCoroutine blocks a second run meanwhile. The dropped-engine preview is then
    /// hidden, the vanish particle plays and the car's engine appears.
    /// </summary>
    private IEnumerator EngineCutscene(List<PlayerController> localPlayers)
    {
        // Cutscene start/end
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localPlayers);

        // Engine camera
        if (engineCamera) {
            yield return engineCamera.SetToCamera(localPlayers, true);
        }

        if (mission) {
            mission.PlacedEngine();
        }

        // Engine success
        if (!string.IsNullOrEmpty(placedEngineSound)) {
            RuntimeManager.PlayOneShot(placedEngineSound);
        }

        // Hide placement, vanish
        if (placementEngineGameObject) {
            placementEngineGameObject.gameObject.SetActive(false);
        }

        if (vanishParticle) {
            vanishParticle.Play();
        }

        // Show pre-placed engine in car
        OnPlaceEngine();

        // Holds on the engine for 2 s before moving to the jelly man.
        yield return new WaitForSeconds(2.0f);

        // Jelly man camera
        if (jellyManCamera) {
            yield return jellyManCamera.SetToCamera(localPlayers, true);
        }

        // Post engine dialog
        if (postEngineDialog) {
            yield return postEngineDialog.PlayDialogLocally(localPlayers, PostEngineDialogIndexPlayed);
        }

        // Ends the cutscene before clearing the handle, so a new request cannot start while the
        // old cutscene is still open.
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localPlayers);

        engineCutsceneCoroutine = null;

        yield break;
    }

    /// <summary>
    /// Called by the dialog with its index: 2 shows the chute in the house for 2 s, 3 moves to the
    /// alternate jelly man camera, and other indices do nothing.
    /// </summary>
    private IEnumerator PostEngineDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
    {
        switch (dialogIndex) {
            // Chute in house
            case 2:
                if (chuteInHouseCamera) {
                    yield return chuteInHouseCamera.SetToCamera(controllers, true);
                }

                yield return new WaitForSeconds(2.0f);
                break;
            // Jelly man camera
            case 3:
                if (jellyManCameraHard) {
                    yield return jellyManCameraHard.SetToCamera(controllers, true);
                }
                break;
        }

        yield break;
    }

    /// <summary>
    /// The network id is read only once the gate passes; a refused request sends no confirm and
    /// leaves the dropped engine in place.
    /// </summary>
    private void ClientCheckEngine(HawkNetReader reader, HawkRPCInfo info)
    {
        if (mission && engineCutsceneCoroutine == null && !mission.HasPlacedEngine() && mission.HasCompletedEngineRoomIntro()) {
            List<PlayerController> localPlayers = cutsceneRadius.GetPlayerControllers(true);
            if (localPlayers.Count > 0) {
                // Perform cutscene (dropped engine)
                engineCutsceneCoroutine = StartCoroutine(EngineCutscene(localPlayers));

                uint networkId = reader.ReadUInt32();

                // Tell the server we grabbed and placed the engine
                networkObject.SendRPC(RPC_SERVER_CONFIRM_ENGINE, RPCRecievers.Server, networkId);
            }
        }
    }

    private void ServerConfirmEngine(HawkNetReader reader, HawkRPCInfo info)
    {
        // Client triggered this engine, destroy
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        // The asset id is checked again so a confirm naming some other object does not destroy it.
        if (networkBehaviour && networkBehaviour.GetAssetId() == dynamicEnginePrefab.GetAssetId()) {
            // The networked destroy is delayed, but deactivating at once hides the engine and
            // stops it re-entering the trigger.
            networkBehaviour.networkObject.Destroy(0.5f);
            networkBehaviour.gameObject.SetActive(false);
        }
    }
}
