/*
 * Counts car wheels delivered to the basement placement trigger and shows them on the car, keeping
 * the count in step across peers. When a networked object with the wheel prefab's asset id enters
 * the trigger, the detecting peer raises its count, sends the new total to every peer and removes
 * the wheel object. Each receiving peer reveals the first N wheel renderers in array order. The
 * reveal uses a per-wheel camera cutscene while the mission is past its intro and the wheels are
 * not yet finished; otherwise it is instant. A hidden renderer marks an unplaced wheel. Once all
 * are visible and a local player is in range, the mission is told all wheels are placed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using FMODUnity;

[DisallowMultipleComponent]
public class JellyManBasementMissionCarWheels : HawkNetworkSubBehaviour {
    /// <summary>
    /// RPC id assigned in RegisterRPCs; the trigger handler sends with it and
    /// ClientUpdatePlacedWheels receives it.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_PLACED_WHEELS;

    [SerializeField, WorldMission]
    private string jellyManBasementMissionGUID;
    [SerializeField]
    private JellyManBasementCarWheel[] carWheels;
    [SerializeField]
    private HawkNetworkBehaviour wheelPrefab;
    [SerializeField]
    private ColliderTriggerEvent wheelPlacementTrigger;
    [SerializeField, EventRef]
    private string deliveredSound = "event:/UI/UI_DeliverItem_JellyMission";
    [SerializeField]
    private PlayerControllersRadius controllersRadius;
    [SerializeField, EventRef]
    private string completeSound = "event:/Music/Stings/JellyManBasement_TaskComplete_Sting_1";
    [SerializeField]
    private WobblyPlayerCharacterTrigger playerTrigger;
    [SerializeField]
    private GameObject placeMarkerGameObject;
    [SerializeField]
    private CameraFocusTransition completeCamera;

    /// <summary>
    /// Incremented by whoever detects the wheel in the trigger and raised to any received total; it is sent as a byte, so
    /// counts above 255 wrap.
    /// </summary>
    private int placedWheelsCount;

    /// <summary>
    /// Filled by TryParse in NetworkStart and reused in OnDestroy to remove the start callback; it
    /// keeps its default value if parsing failed.
    /// </summary>
    private System.Guid missionGuid;
    /// <summary>
    /// Null until OnMissionStarted runs; CheckReadyToComplete and the per-wheel cutscene choice
    /// both do nothing mission-related while it is null.
    /// </summary>
    private WorldMissionWobblyIslandJellyManBasement mission;
    /// <summary>
    /// Wheels whose reveal cutscene is still running, so a repeated count RPC cannot start a second
    /// cutscene for the same wheel; each wheel is removed when its cutscene ends.
    /// </summary>
    private List<JellyManBasementCarWheel> playingCutscenes = new List<JellyManBasementCarWheel>();
    /// <summary>
    /// previousChecked and previousTimeChecked debounce repeated trigger entries by the same
    /// object.
    /// </summary>
    private HawkNetworkBehaviour previousChecked;
    private float previousTimeChecked;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_PLACED_WHEELS = networkObject.RegisterRPC(ClientUpdatePlacedWheels);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // If the string does not parse, no mission state or start callback is set up, but both
        // triggers below are still hooked.
        if (System.Guid.TryParse(jellyManBasementMissionGUID, out missionGuid)) {
            WorldMission activeJellyMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGuid);
            if (activeJellyMission) {
                OnMissionStarted(activeJellyMission);
            }
            else {
                // Not a active misison? Check if complete!
                if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid)) {
                    OnMissionCompleted();
                }
            }

            // Registered after the immediate check so a mission started later still reaches
            // OnMissionStarted.
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGuid, OnMissionStarted);
        }

        playerTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;

        wheelPlacementTrigger.onTriggerEnter.AddListener(OnWheelPlacementTriggerEnter);
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        CheckReadyToComplete();
    }

    private void OnDestroy()
    {
        if (UnitySingleton<WorldMissionManager>.InstanceExists) {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGuid, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }

    private void OnWheelPlacementTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        // Comparing asset ids rather than references accepts any spawned instance of the wheel
        // prefab.
        if (networkBehaviour && wheelPrefab && networkBehaviour.GetAssetId() == wheelPrefab.GetAssetId()) {
            // Prevent duplicate messages
            if (previousChecked != networkBehaviour || Time.time - previousTimeChecked >= 0.5f) {
                previousTimeChecked = Time.time;
                previousChecked = networkBehaviour;

                // Pre-increment sends the new total, e.g. count 2 sends 3. The receiver list
                // includes this peer, so it reveals the wheel through the same handler.
                networkObject.SendRPC(RPC_CLIENT_UPDATE_PLACED_WHEELS, true, RPCRecievers.All, (byte)(++placedWheelsCount));

                // The networked destroy is delayed, but the object is deactivated at once so it
                // cannot re-enter the trigger meanwhile.
                networkBehaviour.networkObject.Destroy(0.3f);
                networkBehaviour.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Renderer visibility is the local record of which wheels are placed; wheels without a
    /// renderer are skipped.
    /// </summary>
    private void SetAllWheelsEnabled(bool bEnabled)
    {
        for (int i = 0; i < carWheels.Length; ++i) {
            JellyManBasementCarWheel carWheel = carWheels[i];
            if (carWheel.renderer) {
                carWheel.renderer.enabled = bEnabled;
            }
        }
    }

    /// <summary>
    /// If all wheels are already placed, they are all shown. Otherwise they are hidden, and the
    /// place marker appears now if the intro is done or later through onBasementIntroCompleted.
    /// </summary>
    private void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;

        if (mission.HasPlacedAllWheels()) {
            SetAllWheelsEnabled(true);
        }
        else {
            SetAllWheelsEnabled(false);

            if (mission.HasCompletedBasementIntro()) {
                OnBasementIntroCompleted();
            }
        }

        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission) {
            mission.onBasementIntroCompleted += OnBasementIntroCompleted;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission) {
            mission.onBasementIntroCompleted -= OnBasementIntroCompleted;
        }
    }

    private void OnBasementIntroCompleted()
    {
        if (placeMarkerGameObject) {
            placeMarkerGameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Runs locally right after the mission is told all wheels are placed; it shows every wheel and
    /// hides the place marker.
    /// </summary>
    private void OnPlacedAllWheels()
    {
        SetAllWheelsEnabled(true);

        if (placeMarkerGameObject) {
            placeMarkerGameObject.SetActive(false);
        }
    }

    private void OnMissionCompleted()
    {
        SetAllWheelsEnabled(true);
    }

    /// <summary>
    /// Reached from the player trigger and from the end of each wheel cutscene. It passes only when
    /// the mission is set, not yet flagged, every wheel with a renderer is visible, and at least
    /// one local player is inside controllersRadius.
    /// </summary>
    private void CheckReadyToComplete()
    {
        if (!mission) {
            return;
        }

        if (mission.HasPlacedAllWheels()) {
            return;
        }

        // Check if all the wheels are attached
        for (int i = 0; i < carWheels.Length; ++i) {
            JellyManBasementCarWheel carWheel = carWheels[i];
            if (carWheel.renderer && !carWheel.renderer.enabled) {
                return;
            }
        }

        // Check if any local player near
        List<PlayerController> localControllers = controllersRadius.GetPlayerControllers(true);
        if (localControllers.Count > 0)
        {
            mission.PlacedAllWheels();

            OnPlacedAllWheels();
        }
    }

    /// <summary>
    /// Per-wheel reveal. It starts a cutscene for the local players in range, moves to the wheel's
    /// camera, and plays the delivery sound if any local player is present. It then shows the wheel
    /// with its particle and waits 2 s. If every wheel is then visible, it also plays the
    /// completion camera and sound.
    /// </summary>
    private IEnumerator PlacedWheelCutscene(JellyManBasementCarWheel carWheel)
    {
        List<PlayerController> localControllers = controllersRadius.GetPlayerControllers(true);
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers);

        if (carWheel.cameraFocus) {
            yield return carWheel.cameraFocus.SetToCamera(localControllers, true);
        }

        if (localControllers.Count > 0) {
            if (!string.IsNullOrEmpty(deliveredSound)) {
                RuntimeManager.PlayOneShot(deliveredSound);
            }
        }

        if (carWheel.renderer) {
            carWheel.renderer.enabled = true;

            if (carWheel.particle) {
                carWheel.particle.Play();
            }
        }

        yield return new WaitForSeconds(2.0f);

        // Checked after the wait, so wheels revealed meanwhile by other cutscenes or RPCs also
        // count.
        bool allWheelsDelivered = true;
        for (int i = 0; i < carWheels.Length; ++i) {
            if (!carWheels[i].renderer.enabled) {
                allWheelsDelivered = false;
                break;
            }
        }

        if (allWheelsDelivered) {
            if (completeCamera) {
                yield return completeCamera.SetToCamera(localControllers, true);
            }

            if (localControllers.Count > 0) {
                if (!string.IsNullOrEmpty(completeSound)) {
                    RuntimeManager.PlayOneShot(completeSound);
                }
            }

            yield return new WaitForSeconds(1.0f);
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);

        // Removed before CheckReadyToComplete so the wheel is no longer marked busy when
        // completion is evaluated.
        playingCutscenes.Remove(carWheel);

        CheckReadyToComplete();

        yield break;
    }

    /// <summary>
    /// Reveals wheels 0 to min(received, length) - 1. For example, with 5 wheels, a count of 3
    /// covers indices 0–2 and a count of 7 covers all 5. Wheels already visible are skipped, so a
    /// repeated or older count only affects newly counted wheels.
    /// </summary>
    private void ClientUpdatePlacedWheels(HawkNetReader reader, HawkRPCInfo info)
    {
        int receivedCount = reader.ReadByte();
        // Taking the max stops the local count going backwards when totals arrive late or out of
        // order, so this peer's next increment continues from the highest total seen.
        placedWheelsCount = Mathf.Max(placedWheelsCount, receivedCount);
        int numWheels = Mathf.Min(receivedCount, carWheels.Length);
        for (int i = 0; i < numWheels; ++i) {
            JellyManBasementCarWheel carWheel = carWheels[i];
            if (carWheel.renderer) {
                if (!carWheel.renderer.enabled) {
                    // Just placed
                    if (mission && mission.HasCompletedBasementIntro() && !mission.HasPlacedAllWheels()) {
                        if (!playingCutscenes.Contains(carWheel)) {
                            playingCutscenes.Add(carWheel);
                            StartCoroutine(PlacedWheelCutscene(carWheel));
                        }
                    }
                    else {
                        // Already placed wheels before you joined or completed intro
                        carWheel.renderer.enabled = true;
                    }
                }
            }
        }
    }
}
