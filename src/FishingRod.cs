/*
 * Drives a networked fishing rod that a player occupies through an enter/exit interaction. The
 * local driver runs a per-frame state machine in DriverUpdate: moving a marker over water, aiming
 * a cast distance, waiting for a bite, then a catching minigame that moves a 0..1 progress value.
 * Start/stop of fishing and catching always goes through the host, which checks that the sender
 * owns the driver, drops stale timestamps and relays the change to every peer; only the relayed
 * RPC sets bIsFishing and bIsCatching, and the driver's state machine waits on those flags. Visual
 * state travels separately, in an unreliable driver packet sent about ten times a second and
 * relayed by the host to drive the rod joint, animator, particles and sound. A successful catch
 * ends with the host spawning the fish and requesting the driver's exit.
 */
using FMOD.Studio;
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[RequireComponent(typeof(FishingRodSound))]
public class FishingRod : HawkNetworkBehaviour
{
    /// <summary>
    /// Local-only states of the driver's state machine; the normal order is Movement, Aiming,
    /// AwaitFishing, Fishing, AwaitCatching, Catching and then Caught, and most failures drop back
    /// to Movement or Fishing.
    /// </summary>
    public enum FishingRodState
    {
        Movement,
        Aiming,
        AwaitFishing,
        Fishing,
        AwaitCatching,
        Catching,
        Caught,
    }

    /// <summary>
    /// Scales how fast look input sweeps the normalised marker direction; 1 input unit for 0.2 s
    /// moves direction by 1.
    /// </summary>
    private const float MarkerSpeed = 5f;
    /// <summary>
    /// Length in world units of both WaterCheck raycasts and of the gizmo line, so water must lie
    /// within 5 units below the ray origin.
    /// </summary>
    private const float MaxValidDepth = 5f;

    /// <summary>
    /// Cast distance grows by 0.5 per second, so markerOutValue goes from 0 to 1 in two seconds
    /// before bouncing back.
    /// </summary>
    private const float AimingSpeed = 0.5f;
    /// <summary>
    /// Direction values of -1..1 map to -80..80 degrees around the rod's up axis.
    /// </summary>
    private const float MaxRodAngle = 80f;
    /// <summary>
    /// Rod-to-fish angle at which the catching pull strength reaches 1 before the 1.5 boost is
    /// applied.
    /// </summary>
    private const float MaxRodAngleForFullPull = 30f;
    /// <summary>
    /// Width of the allowed direction window while catching, in normalised direction units (0.5 is
    /// 40 degrees).
    /// </summary>
    private const float MaxRodPullOffsetAngleValue = 0.5f;
    /// <summary>
    /// Cap on how strongly the fish's tug feeds into the marker direction while catching.
    /// </summary>
    private const float MaxRodPull = 0.1f;
    /// <summary>
    /// Rate per second at which reeling moves the catching progress value, up when the fish rests
    /// and down when it pulls.
    /// </summary>
    private const float ReelInSpeed = 0.2f;

    /// <summary>
    /// The catch and confirm-cast actions share one input action, while aiming uses another; the
    /// hint system keys hints by action name, so the two hints on the shared action replace each
    /// other's key.
    /// </summary>
    private const string Rewired_CatchFish_ActionName = "LeftArmGrab";
    private const string Rewired_Aiming_ActionName = "RightArmGrab";
    private const string Rewired_Confirm_Aiming_ActionName = "LeftArmGrab";

    /// <summary>
    /// Minimum seconds between driver packets sent by DriverUpdatePacket.
    /// </summary>
    private const float DriverPacketUpdateInterval = 0.1f;

    /// <summary>
    /// Raised on the host after a caught fish has been spawned and tagged with a FishingFish
    /// component.
    /// </summary>
    public Action<PlayerController, FishingFish> onServerFishCaught;

    [SerializeField]
    private float markerMaxRadius = 15f;
    [SerializeField]
    private float markerMinRadius = 5f;
    [SerializeField]
    private float castingLineTime = 0.5f;
    [SerializeField]
    private float maxDistanceTillLineSnaps = 40f;
    /// <summary>
    /// Passed through to the network spawn of a caught fish.
    /// </summary>
    private bool bServerSpawnFishUsingChunkSystem = true;

    /// <summary>
    /// RPC ids filled in by RegisterRPCs; each SERVER id is handled on the host, which validates
    /// and then sends the matching CLIENT id.
    /// </summary>
    private byte RPC_SERVER_DRIVER_UPDATE;
    private byte RPC_CLIENT_DRIVER_UPDATE;

    private byte RPC_SERVER_STARTSTOP_FISHING;
    private byte RPC_CLIENT_STARTSTOP_FISHING;

    private byte RPC_SERVER_STARTSTOP_CATCHING;
    private byte RPC_CLIENT_STARTSTOP_CATCHING;

    private byte RPC_SERVER_CAUGHT_FISH;

    private byte RPC_CLIENT_CAUGHT_FISH_SUCCESS;
    private byte RPC_CLIENT_CAUGHT_FISH_FAIL;

    private byte RPC_SERVER_CAUGHT_SUCCESS_FAIL;
    private byte RPC_CLIENT_SUCCESSFULLY_CAUGHT_FISH;

    [SerializeField]
    private ActionEnterExitInteract actionInteract;
    [SerializeField]
    private HingeJoint rodJoint;

    [SerializeField]
    private PlayerVisibilityRenderer markerRenderer;
    [SerializeField]
    private Transform markerHeightTransform;

    [SerializeField]
    private Animator animator;

    [SerializeField]
    private LineRenderer lineRenderer;
    [SerializeField]
    private Transform lineStartTransform;
    [SerializeField]
    private Transform floatTransform;

    [SerializeField]
    private GameObject floatGameObject;
    [SerializeField]
    private AnimationCurve lineAngleCurve;
    [SerializeField]
    private AnimationCurve lineAngleCurveIdle;

    [SerializeField]
    private AssetReference fishingUIPrefab;

    [SerializeField]
    private AnimationCurve readyToCatchCurve;

    [SerializeField]
    private BaseParticle splashingParticle_Ring;
    [SerializeField]
    private BaseParticle splashingParticle_Pull;

    [SerializeField]
    private Transform spawnCatchableTransform;

    [SerializeField]
    private Renderer nonWorkingFishingRod;
    [SerializeField]
    private GameObject workingFishingRod;
    [SerializeField]
    private Transform workingFishingRodReel;

    [SerializeField]
    private BaseParticle splashParticlePrefab;

    /// <summary>
    /// Rewired action ids looked up when a local player enters; they stay zero until then.
    /// </summary>
    private int rewired_MoveX_ID;
    private int rewired_Aiming_ID;
    private int rewired_Confirm_Aiming_ID;

    private Coroutine serverFixedUpdateCoroutine;
    private Coroutine driverUpdateCoroutine;

    private FishingRodSound rodSound;
    /// <summary>
    /// Shared struct holding everything the driver reports: the local driver fills it and sends it,
    /// while non-owners overwrite it with received copies in ClientDriverUpdate.
    /// </summary>
    private FishingRodDriverUpdatePacket rodDriverUpdatePacket;

    private int waterMask;
    private float driverPacketUpdateTime;

    /// <summary>
    /// Normalised sideways aim in -1..1 (times MaxRodAngle for degrees); while catching it is held
    /// inside the currentMin/MaxAngleCatching window.
    /// </summary>
    private float direction;

    /// <summary>
    /// Sign of the markerOutValue sweep; flips to -1 past 1 and is reset to 1 whenever the marker
    /// is repositioned.
    /// </summary>
    private int markerOutValueDir = 1;

    /// <summary>
    /// Side the fish swims toward during catching, flipped each time a fish phase times out.
    /// </summary>
    private int fishDirectionX = 1;
    /// <summary>
    /// Catching progress: reset to 0.5 on entering AwaitCatching, a loss below 0 and a catch at 1
    /// or above.
    /// </summary>
    private float fishPullingValue = 0.5f;

    /// <summary>
    /// Normalised cast distance 0..1 between markerMinRadius and markerMaxRadius, also sent as the
    /// animator's Preparing value.
    /// </summary>
    private float markerOutValue;

    private FishingRodState currentState;

    private bool bIsFishing;
    private bool bIsCatching;

    /// <summary>
    /// Current position of the float; moved sideways by the fish during catching and checked by the
    /// host against the snap distance.
    /// </summary>
    private Vector3 fishingPoint;
    /// <summary>
    /// Anchor the float offsets are measured from: half of markerMaxRadius in front of the rod at
    /// the water height of the cast.
    /// </summary>
    private Vector3 centerFishingSpot;
    private Coroutine lineCoroutine;
    private Coroutine fishingCoroutine;

    /// <summary>
    /// Bite reported by FishingSystem; cleared when the bite is missed, when aiming restarts or
    /// when the driver leaves.
    /// </summary>
    private FishCatchableScriptableObject readyCatchable;
    private FishDifficultyScriptableObject readyCatchable_Difficulty;
    private FishAreaScriptableObject readyFishArea;

    /// <summary>
    /// Catchable of the catch in progress; the async caught-fish model compares against it to
    /// detect that catching ended or changed while it loaded.
    /// </summary>
    private FishCatchableScriptableObject clientCatchable;
    private GameObject caughtGameObject;

    /// <summary>
    /// Time of the bite, used to play readyToCatchCurve as the float's bob offset.
    /// </summary>
    private float readyCatchableTime;
    private UIFishingJob fishingJobUI;

    /// <summary>
    /// Smoothed copies of the packet offsets, eased toward the packet each frame by the Fishing
    /// coroutine to place the float.
    /// </summary>
    private float fishingSmoothX;

    private float fishingSmoothZ;

    private float fishingSmoothY;

    /// <summary>
    /// Reel spin in degrees: the target is pushed by reeling and pulling, and the current value
    /// chases it.
    /// </summary>
    private float reelTargetRotationX;
    private float reelCurrentRotationX;

    /// <summary>
    /// Smoothed limits of direction while catching, eased toward DriverUpdateMinMaxAngle's output.
    /// </summary>
    private float currentMinAngleCatching = -1.0f;

    private float currentMaxAngleCatching = 1.0f;

    private Coroutine updateFishAreaCoroutine;

    /// <summary>
    /// Fish sideways speed: the current value eases toward the target, which is zero while the fish
    /// rests.
    /// </summary>
    private float fishCurrentSpeed;
    private float fishTargetSpeed;
    /// <summary>
    /// Start time and length of the current fish phase (swimming or resting).
    /// </summary>
    private float fishTime;
    private float fishTimeSeconds;

    /// <summary>
    /// How long the player must pull the rod correctly during a swim phase before the fish tires
    /// and rests.
    /// </summary>
    private float fishSleepPullTimeSeconds;
    private float fishPullingDelta;
    /// <summary>
    /// Latches that the catch button went down, so holding it only counts as reeling after a fresh
    /// press.
    /// </summary>
    private bool bRealingInClicked;

    /// <summary>
    /// Binds each handler to a byte id; the ids are later used to send RPCs, so registration must
    /// run before any send.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_DRIVER_UPDATE = networkObject.RegisterRPC(ServerDriverUpdate);
        RPC_CLIENT_DRIVER_UPDATE = networkObject.RegisterRPC(ClientDriverUpdate);

        RPC_SERVER_STARTSTOP_FISHING = networkObject.RegisterRPC(ServerStartStopFishing);
        RPC_CLIENT_STARTSTOP_FISHING = networkObject.RegisterRPC(ClientStartStopFishing);

        RPC_SERVER_STARTSTOP_CATCHING = networkObject.RegisterRPC(ServerStartStopCatching);
        RPC_CLIENT_STARTSTOP_CATCHING = networkObject.RegisterRPC(ClientStartStopCatching);

        RPC_SERVER_CAUGHT_FISH = networkObject.RegisterRPC(ServerCaughtFish);
        RPC_CLIENT_CAUGHT_FISH_SUCCESS = networkObject.RegisterRPC(ClientCaughtFishSuccess);
        RPC_CLIENT_CAUGHT_FISH_FAIL = networkObject.RegisterRPC(ClientCaughtFishFail);

        RPC_SERVER_CAUGHT_SUCCESS_FAIL = networkObject.RegisterRPC(ServerCaughtSuccessFail);
        RPC_CLIENT_SUCCESSFULLY_CAUGHT_FISH = networkObject.RegisterRPC(ClientSuccessfullyCaughtFish);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The interaction may be unassigned; without it no driver changes are seen and the rod
        // never becomes active.
        if (actionInteract)
        {
            actionInteract.onDriverChanged += OnDriverChanged;
        }    
        rodSound = GetComponent<FishingRodSound>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (fishingJobUI)
        {
            Addressables.ReleaseInstance(fishingJobUI.gameObject);
        }

        StopRingParticle();
        StopPullParticle();
    }

    /// <summary>
    /// Runs on every peer when the occupant changes and sets up or tears down local input, UI and
    /// host-side supervision.
    /// </summary>
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            // On the host, entering an original world object swaps it for a replacement and stops
            // here, so none of the driver setup runs for this instance.
            WorldDynamicObject worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
            if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
            {
                worldDynamicObject.ForceReplacement();
                return;
            }
        }
        
        // A caught-fish model left from the last driver is released so the next one starts empty.
        if (caughtGameObject)
        {
            Addressables.ReleaseInstance(caughtGameObject);
            caughtGameObject = null;
        }

        if (rodSound)
        {
            rodSound.CleanUp(STOP_MODE.ALLOWFADEOUT);
            if (currentDriver)
            {
                rodSound.PlayEnterRodSound();
            }
            else
            {
                rodSound.PlayExitRodSound();
            }
        }

        // Exit runs before enter so a change between two local players tears down the old one's UI
        // and coroutines first.
        if (previousDriver && previousDriver.IsLocal())
        {
            OnLocalPlayerExited(previousDriver);
        }

        if (currentDriver && currentDriver.IsLocal())
        {
            OnLocalPlayerEntered(currentDriver);
        }

        if (networkObject.IsServer())
        {
            if (currentDriver)
            {
                // Only the host watches the line distance; it starts once and survives driver
                // swaps until the rod is emptied.
                if (serverFixedUpdateCoroutine == null)
                {
                    serverFixedUpdateCoroutine = StartCoroutine(ServerFixedUpdate());
                }
            }
            else
            {
                // With no driver left, the host tells everyone to stop fishing and catching before
                // dropping the distance check.
                ServerRPC_StopFishing();
                ServerRPC_StopCatching();

                if (serverFixedUpdateCoroutine != null)
                {
                    StopCoroutine(serverFixedUpdateCoroutine);
                    serverFixedUpdateCoroutine = null;
                }
            }
        }
    }

    /// <summary>
    /// Prepares the local driver: resets aim values, loads the fishing UI, starts the input and
    /// area coroutines and puts the state machine in Movement.
    /// </summary>
    private void OnLocalPlayerEntered(PlayerController playerController)
    {
        // Clears the catch flag so a caught-fish model is not shown from a previous session.
        rodDriverUpdatePacket.bFishCaught = false;

        rewired_MoveX_ID = ReInput.mapping.GetActionId("LookDeltaX");
        rewired_Aiming_ID = ReInput.mapping.GetActionId(Rewired_Aiming_ActionName);
        rewired_Confirm_Aiming_ID = ReInput.mapping.GetActionId(Rewired_Confirm_Aiming_ActionName);

        direction = 0f;
        markerOutValue = 0f;

        if (fishingUIPrefab.RuntimeKeyIsValid())
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                var jobCanvas = playerBasedUI.GetUIJobCanvas();
                if (jobCanvas)
                {
                    var jobComponentCanvas = jobCanvas.GetUIJobComponentCanvas();
                    if (jobComponentCanvas)
                    {
                        // The UI loads asynchronously; if by then the rod is gone or a different
                        // player drives it, the instance is released again.
                        jobComponentCanvas.CreateAddressable(fishingUIPrefab, (x) =>
                        {
                            fishingJobUI = x as UIFishingJob;
                            fishingJobUI.Show();
                            if (!this || !gameObject || !actionInteract || actionInteract.GetDriverController() != fishingJobUI.GetPlayerController())
                            {
                                Addressables.ReleaseInstance(fishingJobUI.gameObject);
                            }
                        });
                    }
                }
            }
        }

        // WaterCheck depends on this mask, so it is set here before DriverUpdate starts calling
        // it.
        waterMask = LayerMask.GetMask("Water");

        if (driverUpdateCoroutine == null)
        {
            driverUpdateCoroutine = StartCoroutine(DriverUpdate(playerController));
        }

        if (markerRenderer)
        {
            markerRenderer.Show(playerController);
        }

        if (updateFishAreaCoroutine == null)
        {
            updateFishAreaCoroutine = StartCoroutine(UpdateAreaUI());
        }

        SetCurrentState(FishingRodState.Movement);
    }

    /// <summary>
    /// Stops the local coroutines, hides the marker, drops any pending bite and removes the UI and
    /// input hints for the leaving player.
    /// </summary>
    private void OnLocalPlayerExited(PlayerController playerController)
    {
        if (driverUpdateCoroutine != null)
        {
            StopCoroutine(driverUpdateCoroutine);
            driverUpdateCoroutine = null;
        }

        if (markerRenderer)
        {
            markerRenderer.Hide(playerController);
            markerRenderer.gameObject.SetActive(false);
        }

        if (updateFishAreaCoroutine != null)
        {
            StopCoroutine(updateFishAreaCoroutine);
            updateFishAreaCoroutine = null;
        }    
        

        readyCatchable = null;
        readyFishArea = null;
        readyCatchable_Difficulty = null;

        if (fishingJobUI)
        {
            Addressables.ReleaseInstance(fishingJobUI.gameObject);
            fishingJobUI = null;
        }

        // The leaving player is passed explicitly because the interaction may already report a
        // different or no driver.
        SetShowPullFishingRodInputHint(false, playerController);
        SetShowConfirmFishingRodInputHint(false, playerController);
    }

    private void SetShowPullFishingRodInputHint(bool bVisible, PlayerController playerController = null)
    {
        SetShowInputHint(Rewired_Aiming_ActionName, "Pull Rod Back", bVisible, playerController);
    }

    private void SetShowConfirmFishingRodInputHint(bool bVisible, PlayerController playerController = null)
    {
        SetShowInputHint(Rewired_Confirm_Aiming_ActionName, "Cast Rod", bVisible, playerController);
    }

    /// <summary>
    /// When no player is given it falls back to the current driver; hints are only touched for a
    /// local player, and are added or removed under this rod as owner and the action name as key.
    /// </summary>
    private void SetShowInputHint(string actionName, string text, bool bVisible, PlayerController playerController = null)
    {
        if (!playerController && actionInteract && actionInteract.GetDriverController())
        {
            playerController = actionInteract.GetDriverController();
        }
        if (playerController && playerController.IsLocal())
        {
            var inputHintManager = playerController.GetPlayerControllerInputHint();
            if (inputHintManager)
            {
                if (bVisible)
                {
                    inputHintManager.AddHint(this, actionName, text, null);
                }
                else
                {
                    inputHintManager.RemoveHint(this, actionName);
                }
            }
        }
    }

    // UPDATE THE AREA UI
    private IEnumerator UpdateAreaUI()
    {
        // Refreshes the fish area shown in the UI every frame until a bite is pending, sampling at
        // the float while a line is out and at the marker otherwise.
        while (true)
        {
            if (fishingJobUI && !readyCatchable)
            {
                Vector3 worldPos;
                if (bIsFishing || bIsCatching)
                {
                    worldPos = fishingPoint;
                }
                else
                {
                    worldPos = markerRenderer.transform.position;
                }
                var fishArea = FishingSystem.Instance.SampleArea(worldPos, out Vector3 _);
                if (fishArea)
                {
                    fishingJobUI.SetArea(fishArea);
                }
            }
            yield return null;
        }
    }

    // FISHING
    private IEnumerator DriverUpdate(PlayerController playerController)
    {
        // Local driver loop: waits one frame, runs the current state, then offers a driver packet
        // each frame even if no Rewired player was found.
        while (true)
        {
            yield return null;
            if (playerController)
            {
                var playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                if (playerControllerInputManager)
                {
                    var player = playerControllerInputManager.GetRewiredPlayer();
                    if (player != null)
                    {
                        switch (currentState)
                        {
                            case FishingRodState.Caught:
                                break;
                            case FishingRodState.Movement:
                                {
                                    // While gameplay input is disabled the marker and hints are
                                    // left untouched.
                                    if (playerControllerInputManager.IsGameplayInputEnabled() == false)
                                        break;

                                    SetShowPullFishingRodInputHint(true);
                                    SetShowConfirmFishingRodInputHint(false);
                                    DriverUpdateMarkerPosition(player, true); // Move the marker into place so it doesn't snap
                                }
                                break;
                            case FishingRodState.Aiming:
                                {
                                    SetShowPullFishingRodInputHint(false);
                                    SetShowConfirmFishingRodInputHint(true);
                                    DriverUpdateAiming(player);
                                }    
                                break;
                            case FishingRodState.AwaitFishing:
                                {
                                    SetShowPullFishingRodInputHint(false);
                                    SetShowConfirmFishingRodInputHint(false);
                                    // Waits here until the host's relayed start sets bIsFishing,
                                    // and only then registers with FishingSystem for a bite at the
                                    // float.
                                    if (bIsFishing)
                                    {
                                        FishingSystem.Instance.StartAwaitCatchable(this, fishingPoint, OnCatchableReady, OnCatchableMissed);
                                        SetCurrentState(FishingRodState.Fishing);
                                    }
                                }
                                break;
                            case FishingRodState.Fishing:
                                {
                                    DriverFishing(player, playerControllerInputManager.IsGameplayInputEnabled());
                                    DriverUpdateMarkerPosition(player, false); // Move the marker into place so it doesn't snap
                                }
                                break;
                            case FishingRodState.AwaitCatching:
                                {
                                    // Progress restarts at the middle so each catch begins 0.5
                                    // away from both win and loss.
                                    fishPullingValue = 0.5f;
                                    // If fishing stopped the catch attempt is abandoned; once the
                                    // host's relayed start sets bIsCatching the fish timers are
                                    // seeded and the minigame begins.
                                    if (!bIsFishing)
                                    {
                                        SetCurrentState(FishingRodState.Fishing);
                                    }
                                    else if (bIsCatching)
                                    {
                                        readyCatchableTime = Time.time;
                                        RefreshCatchableSleepSeconds();
                                        SetCurrentState(FishingRodState.Catching);
                                    }
                                }
                                break;
                            case FishingRodState.Catching:
                                {
                                    // A relayed stop of either fishing or catching ends the
                                    // minigame and returns to plain fishing.
                                    if (!bIsFishing || !bIsCatching)
                                    {
                                        SetCurrentState(FishingRodState.Fishing);
                                    }
                                    else
                                    {
                                        DriverUpdateCatching(out float fishRodPullValue, out bool bIsReelingIn, player);
                                        DriverUpdateMarkerPosition_Catching(player, fishRodPullValue, bIsReelingIn, false);
                                    }
                                }
                                break;
                        }
                    }

                    DriverUpdatePacket();
                }
            }
        }
    }

    /// <summary>
    /// Rolls the rest length of the fish and the required pull time from the difficulty ranges;
    /// with no difficulty both values keep their old values.
    /// </summary>
    private void RefreshCatchableSleepSeconds()
    {
        if (readyCatchable_Difficulty)
        {
            fishTimeSeconds = UnityEngine.Random.Range(readyCatchable_Difficulty.minSleepTime, readyCatchable_Difficulty.maxSleepTime);
            fishSleepPullTimeSeconds = UnityEngine.Random.Range(readyCatchable_Difficulty.minPullSleepTime, readyCatchable_Difficulty.maxPullSleepTime);
        }
    }

    /// <summary>
    /// One frame of the catching minigame: advances the fish phases, reads reeling input, moves the
    /// progress value, reports a win or loss and otherwise drifts the float sideways.
    /// </summary>
    private void DriverUpdateCatching(out float fishRodPullValue, out bool bIsReelingIn, Player player)
    {
        float time = Time.time;

        // The rod's forward and right are swapped into these names; projectRight is therefore the
        // float's offset along transform.right and dist its length.
        Vector3 rodRight = transform.forward;
        Vector3 rodForward = transform.right;
        rodRight.y = rodForward.y = 0.0f;

        Vector3 centerOfFishSpotToFishingPoint = fishingPoint - centerFishingSpot;

        Vector3 projectRight = Vector3.Project(centerOfFishSpotToFishingPoint, rodForward);
        Vector3 projectForward = Vector3.Project(centerOfFishSpotToFishingPoint, rodRight);
        float dist = projectRight.magnitude;

        // A timed-out phase starts a new swim: the fish turns round, picks a speed and a phase
        // length, and any pending reel-in prompt is cleared.
        if (time - fishTime >= fishTimeSeconds)
        {
            fishTime = time;
            fishPullingDelta = 0.0f;
            fishDirectionX = -fishDirectionX;
            fishTargetSpeed = UnityEngine.Random.Range(readyCatchable_Difficulty.minSpeed, readyCatchable_Difficulty.maxSpeed);
            fishTimeSeconds = UnityEngine.Random.Range(readyCatchable_Difficulty.minResetTime, readyCatchable_Difficulty.maxResetTime);

            if (fishingJobUI)
            {
                fishingJobUI.HideReadyToRealInGlyth();
            }

            bRealingInClicked = false;
        }
        else if (fishTargetSpeed > 0 && fishPullingDelta >= fishSleepPullTimeSeconds)
        {
            fishPullingDelta = 0.0f;
            fishTargetSpeed = 0.0f;

            RefreshCatchableSleepSeconds();
            fishTime = time;

            if (fishingJobUI)
            {
                fishingJobUI.ShowReadyToRealInGlyth(Rewired_CatchFish_ActionName);
            }
        }    

        Vector3 toFish = fishingPoint - rodJoint.transform.position;
        Vector3 toFishNormalized = toFish.normalized;

        rodDriverUpdatePacket.bFishPulling = fishTargetSpeed > 0;
        rodDriverUpdatePacket.bDirectionX = fishDirectionX > 0;
        if (fishingJobUI)
        {
            fishingJobUI.SetIsWriggling(rodDriverUpdatePacket.bFishPulling);
        }    

        //Is reeling in
        bIsReelingIn = false;

        //Realing in first click
        if (!bRealingInClicked && player.GetButtonDown(Rewired_CatchFish_ActionName))
        {
            bRealingInClicked = true;
        }

        if (bRealingInClicked)
        {
            //If we are pulling
            if (player.GetButton(Rewired_CatchFish_ActionName))
            {
                bIsReelingIn = true;
            }
            else
            {
                bRealingInClicked = false;
            }
        }

        rodDriverUpdatePacket.bIsReelingIn = bIsReelingIn;

        //Move the bar right or left
        if (fishTargetSpeed > 0f)
        {
            fishPullingValue -= Time.deltaTime * readyCatchable_Difficulty.pullingSpeed;
            if (bIsReelingIn)
            {
                fishPullingValue -= Time.deltaTime * ReelInSpeed;
            }
        }
        else if (bIsReelingIn)
        {
            fishPullingValue += Time.deltaTime * ReelInSpeed;
        }

        // Virbate the fishing rod
        PushRodTowardFish(bIsReelingIn, toFishNormalized, out fishRodPullValue);

        //Check if we won or lost
        if (fishPullingValue < 0)
        {
            ServerRPC_FailedCaughtFish(readyFishArea, readyCatchable, fishingPoint);
            SetCurrentState(FishingRodState.Movement);
        }
        else if (fishPullingValue >= 1)
        {
            ServerRPC_SuccessFullyCaughtFish(readyFishArea, readyCatchable, fishingPoint);

            SetCurrentState(FishingRodState.Caught);
            rodDriverUpdatePacket.bFishCaught = true;

            if (fishingJobUI)
            {
                fishingJobUI.HideCatchingSlider();
            }

            if (readyCatchable)
            {
                StartCoroutine(CaughtEnumerator(readyCatchable));
            }
        }
        else
        {
            if (fishingJobUI)
            {
                fishingJobUI.SetCatchingSliderValue(fishPullingValue);
                fishingJobUI.SetIsWronglyRealingIn(bIsReelingIn && rodDriverUpdatePacket.bFishPulling);
            }    

            Vector3 rodRightToForward = rodJoint.transform.forward;
            rodRightToForward.y = 0;

            // directionToMove is the side of the line relative to the rod; pulling counts only
            // when the fish swims toward the other side and the rod points past the fish on the
            // line's side.
            Vector3 fishingPointToPawn = fishingPoint - transform.position;

            float directionToMove = Mathf.Sign(Vector3.SignedAngle(fishingPointToPawn.normalized, rodRight, Vector3.up));
            float rodAngleDifference = Vector3.SignedAngle(toFishNormalized, rodRightToForward, Vector3.up);

            float s = 0;
            bool bIsSuccessingPullingRod = false;

            if (directionToMove != fishDirectionX && Mathf.Sign(rodAngleDifference) == directionToMove)
            {
                // Pull strength: a 20 degree angle gives 20/30*1.5 = 1.0, and anything over 16
                // degrees exceeds 0.8 and adds to the good pulling time.
                s = Mathf.Clamp01(Mathf.Abs(rodAngleDifference) / MaxRodAngleForFullPull);
                s *= 1.5f;

                if (s > 0.8f)
                {
                    fishPullingDelta += Time.deltaTime;
                    bIsSuccessingPullingRod = true;
                }    
            }

            rodDriverUpdatePacket.bSuccessingPullingRod = bIsSuccessingPullingRod && !bIsReelingIn;

            // Smooth the fish's speed.

            fishCurrentSpeed = Mathf.Lerp(fishCurrentSpeed, fishTargetSpeed, Time.deltaTime * 5f);
            // Calculate how much the fish adds

            float oldOffset = fishCurrentSpeed * (float)fishDirectionX * Time.deltaTime;
            // The fish's drift is reduced by pull strength: s of 1 cancels it and s of 1.5
            // reverses it at half speed.
            float newOffset = oldOffset - oldOffset * s;

            Vector3 direction = new Vector3(newOffset, 0f, 0f);
            // The drift is applied along the rod's local x axis, rotated by the rod's yaw.
            direction = Quaternion.AngleAxis(transform.eulerAngles.y, Vector3.up) * direction;

            // Offset the left and right offset but clamp the approched distance of the fish
            fishingPoint += direction;

            // Clamp the fishing point
            if (dist >= markerMaxRadius)
            {
                fishingPoint = centerFishingSpot + projectRight.normalized * markerMaxRadius + projectForward;
            }

            CalculateFishPosition(fishingPoint);

            // Clamp catching offset

            rodDriverUpdatePacket.catchingOffsetXValue = Mathf.Clamp(rodDriverUpdatePacket.catchingOffsetXValue, -1f, 1f);
            rodDriverUpdatePacket.catchingOffsetZValue = Mathf.Clamp(rodDriverUpdatePacket.catchingOffsetZValue, -1f, 1f);
            rodDriverUpdatePacket.catchingOffsetYValue = Mathf.Lerp(rodDriverUpdatePacket.catchingOffsetYValue, 0f, Time.deltaTime);
        }
    }

    /// <summary>
    /// Gives the marker a tug toward the fish while reeling or while the fish swims: a 10 degree
    /// rod-to-fish angle yields 0.2 against the angle's sign, capped at 0.4 from 20 degrees.
    /// </summary>
    private void PushRodTowardFish(bool bRealingIn, Vector3 rodToFishNorm, out float fishRodPullValue)
    {
        fishRodPullValue = 0f;
        Vector3 joinTransForward = rodJoint.transform.forward;
        joinTransForward.y = 0.0f;
        rodToFishNorm.y = 0.0f;

        // Get the angle for the joint for shaking the fishing rod
        float t = Vector3.SignedAngle(rodToFishNorm, joinTransForward, Vector3.up);
        float s = Mathf.Sign(t);
        float angleDiff = Mathf.Abs(t);

        // Add the fishing pulling spot if the catchable movements is not 0
        bool bCatchableMoving = fishTargetSpeed > 0;
        if (bRealingIn || bCatchableMoving)
        {
            if (angleDiff < 20f)
            {
                fishRodPullValue = -s * (angleDiff / 20f) * 0.4f;
            }
            else
            {
                fishRodPullValue = -s * 0.4f;
            }
        }
    }

    /// <summary>
    /// Waits until catching has been stopped and no line animation runs, then asks the host to
    /// spawn the fish by area id and index; a negative index sends nothing.
    /// </summary>
    private IEnumerator CaughtEnumerator(FishCatchableScriptableObject caught)
    {
        while (bIsCatching || lineCoroutine != null)
        {
            yield return null;
        }

        if (caught && readyFishArea)
        {
            sbyte index = (sbyte)readyFishArea.GetFishCatchableIndex(caught);
            if (index >= 0)
            {
                networkObject.SendRPC(RPC_SERVER_CAUGHT_FISH, RPCRecievers.Host, readyFishArea.GetUniqueID(), index);
            }
        }
    }

    /// <summary>
    /// FishingSystem callback for a bite: stores the fish, its area and difficulty, stamps the bite
    /// time and prompts the catch button.
    /// </summary>
    private void OnCatchableReady(FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable)
    {
        readyCatchable = catchable;
        readyFishArea = fishArea;
        readyCatchableTime = Time.time;
        rodSound.PlayFishBitingSound(fishingPoint);
        readyCatchable_Difficulty = readyCatchable.GetFishDifficulty();

        if (fishingJobUI)
        {
            fishingJobUI.ShowReadyToCatchGlyth(Rewired_CatchFish_ActionName);
        }
    }

    /// <summary>
    /// FishingSystem callback for a bite that timed out: clears the stored bite and plays the miss
    /// sound at the float.
    /// </summary>
    private void OnCatchableMissed()
    {
        readyCatchable = null;
        readyFishArea = null;
        readyCatchable_Difficulty = null;

        if (fishingJobUI)
        {
            fishingJobUI.HideReadyToCatchGlyth();
        }

        if (rodSound)
        {
            rodSound.PlayMissFishSound(fishingPoint);
        }
    }

    /// <summary>
    /// Releasing the aim button with input enabled, or a relayed stop, reels in; otherwise a
    /// pending bite can be struck with the catch button.
    /// </summary>
    private void DriverFishing(Player player, bool bInputEnabled)
    {
        if ((player.GetButton(rewired_Aiming_ID) == false && bInputEnabled) || !bIsFishing)
        {
            SetCurrentState(FishingRodState.Movement);
            ServerRPC_StopFishing();
            return;
        }
        markerRenderer.gameObject.SetActive(false);

        if (readyCatchable)
        {
            if (player.GetButtonDown(Rewired_CatchFish_ActionName))
            {
                // The bite is taken out of FishingSystem and the state waits in AwaitCatching for
                // the host's relayed start.
                FishingSystem.Instance.StopAwaitCatchable(this);
                SetCurrentState(FishingRodState.AwaitCatching);
                if (fishingJobUI)
                {
                    fishingJobUI.HideReadyToCatchGlyth();
                }

                // The lambda rechecks the area and fish because other callbacks can clear both
                // fields before it runs.
                MainThreadManager.Run(() =>
                {
                    if (readyFishArea && readyCatchable)
                    {
                        ServerRPC_StartCatching(readyFishArea, readyCatchable);
                    }
                });    
            }

            // While a bite is pending the float bobs along readyToCatchCurve from the bite time;
            // otherwise the bob eases back to zero at one unit per second.
            rodDriverUpdatePacket.catchingOffsetYValue = readyToCatchCurve.Evaluate(Time.time - readyCatchableTime);
        }
        else
        {
            rodDriverUpdatePacket.catchingOffsetYValue = Mathf.MoveTowards(rodDriverUpdatePacket.catchingOffsetYValue, 0.0f, Time.deltaTime);
        }
    }

    /// <summary>
    /// Ping-pongs the cast distance out along the marker's bearing and casts when confirmed;
    /// releasing aim or a full return to zero goes back to Movement.
    /// </summary>
    private void DriverUpdateAiming(Player player)
    {
        if (player.GetButton(rewired_Aiming_ID) == false)
        {
            SetCurrentState(FishingRodState.Movement);
            return;
        }

        if (!markerRenderer)
        {
            return;
        }

        float value = Time.deltaTime * markerOutValueDir * AimingSpeed;
        markerOutValue += value;
        if (markerOutValue > 1f)
        {
            markerOutValueDir = -markerOutValueDir;
        }
        else if (markerOutValue < 0)
        {
            currentState = FishingRodState.Movement;
        }

        markerOutValue = Mathf.Clamp01(markerOutValue);

        Vector3 fishingForward = (markerRenderer.transform.position - transform.position).normalized;
        fishingForward.y = 0.0f;

        float fishStartCycle = Mathf.Lerp(markerMinRadius, markerMaxRadius, markerOutValue);

        Vector3 raycastPoint = markerHeightTransform.position;
        Vector3 fishingSpot = transform.position + fishingForward * fishStartCycle;
        fishingSpot.y = raycastPoint.y;

        // A spot over no water, or over something closer than the water, sends the sweep back
        // inward and skips casting for this frame.
        if (WaterCheck(fishingSpot, out var yPoint))
        {
            fishingSpot.y = yPoint;
        }
        else
        {
            markerOutValueDir = -1;
            return;
        }

        if (player.GetButtonDown(rewired_Confirm_Aiming_ID))
        {
            // The anchor is half of markerMaxRadius straight ahead of the rod at the water height
            // of the cast, so a maximum cast sits 7.5 units beyond it with default radii.
            Vector3 centerFishSpot = transform.forward;
            centerFishSpot.y = 0f;
            this.centerFishingSpot = transform.position + centerFishSpot * (markerMaxRadius * 0.5f);
            this.centerFishingSpot.y = fishingSpot.y;

            this.fishingPoint = fishingSpot;
            CalculateFishPosition(this.fishingPoint);

            // Only a request is sent; bIsFishing changes when the host relays it back.
            ServerRPC_StartFishing(this.centerFishingSpot, this.fishingPoint);

            SetCurrentState(FishingRodState.AwaitFishing);
        }

        markerRenderer.transform.position = fishingSpot;
        markerRenderer.transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Stores the float's flat offset from the anchor divided by the snap distance: 10 units along
    /// x gives 0.25; the smoothed copies are snapped to it so the float does not glide.
    /// </summary>
    private void CalculateFishPosition(Vector3 point)
    {
        var dir = point - centerFishingSpot;
        dir.y = 0.0f;

        Vector3 dirNorm = dir.normalized;
        float value = dir.magnitude / maxDistanceTillLineSnaps;

        rodDriverUpdatePacket.catchingOffsetXValue = dirNorm.x * value;
        rodDriverUpdatePacket.catchingOffsetZValue = dirNorm.z * value;

        fishingSmoothX = rodDriverUpdatePacket.catchingOffsetXValue;
        fishingSmoothY = rodDriverUpdatePacket.catchingOffsetYValue;
        fishingSmoothZ = rodDriverUpdatePacket.catchingOffsetZValue;
    }

    /// <summary>
    /// Runs while a line is out: eases the float toward the packet offsets (scaled back up by the
    /// snap distance), places the splash effects and sound on it and spins the reel.
    /// </summary>
    private IEnumerator Fishing()
    {
        
        while (true)
        {
            yield return null;
            fishingSmoothX = Mathf.Lerp(fishingSmoothX, rodDriverUpdatePacket.catchingOffsetXValue, Time.deltaTime);
            fishingSmoothY = Mathf.Lerp(fishingSmoothY, rodDriverUpdatePacket.catchingOffsetYValue, Time.deltaTime);
            fishingSmoothZ = Mathf.Lerp(fishingSmoothZ, rodDriverUpdatePacket.catchingOffsetZValue, Time.deltaTime);

            Vector3 fishingSmoothXYZ = new Vector3(fishingSmoothX * maxDistanceTillLineSnaps, fishingSmoothY, fishingSmoothZ * maxDistanceTillLineSnaps);
            Vector3 fishingCenterPoint = centerFishingSpot + fishingSmoothXYZ;
            floatGameObject.transform.position = fishingCenterPoint;
            floatGameObject.transform.rotation = Quaternion.identity;


            rodSound.SetFishMovementPosition(fishingCenterPoint, rodDriverUpdatePacket.bFishPulling);

            Vector3 up = new Vector3(0f, 0.2f, 0f);
            Vector3 newSplashPosition = fishingCenterPoint + up;

            if (splashingParticle_Ring)
            {
                splashingParticle_Ring.transform.position = newSplashPosition;
                splashingParticle_Ring.transform.rotation = Quaternion.identity;
            }
            if (splashingParticle_Pull)
            {
                splashingParticle_Pull.transform.position = newSplashPosition;
                // The pull splash faces sideways from the rod, mirrored by the fish's swim
                // direction.
                splashingParticle_Pull.transform.rotation = Quaternion.AngleAxis(transform.eulerAngles.y + 90f * (rodDriverUpdatePacket.bDirectionX ? -1f : 1f), Vector3.up);
            }    
            
            if (workingFishingRodReel)
            {
                // A larger gap speeds the reel: a 25 degree gap gives 2.5 times the base 200
                // degrees per second, capped at four times.
                float length = Mathf.Abs(reelTargetRotationX - reelCurrentRotationX);
                float fTime = 1f;

                if (length >= 10)
                {
                    fTime = Mathf.Clamp(length / 10f, 1f, 4f);
                }    
    
                reelCurrentRotationX = Mathf.MoveTowards(reelCurrentRotationX, reelTargetRotationX, Time.deltaTime * 200f * fTime);
                Quaternion reelRotation = Quaternion.AngleAxis(reelCurrentRotationX, Vector3.right); 
                workingFishingRodReel.localRotation = reelRotation;
            }

            // Reeling a resting fish winds the reel one way; a pulling fish unwinds it, fast while
            // the player reels against it and at 30 percent otherwise.
            if (rodDriverUpdatePacket.bIsReelingIn && !rodDriverUpdatePacket.bFishPulling)
            {
                reelTargetRotationX -= Time.deltaTime * 200f;
            }    
            else if (rodDriverUpdatePacket.bFishPulling)
            {
                if (rodDriverUpdatePacket.bIsReelingIn)
                {
                    reelTargetRotationX += Time.deltaTime * 200f;
                }
                else
                {
                    reelTargetRotationX += Time.deltaTime * 200f * 0.3f;
                }
            }    
        }
    }

    /// <summary>
    /// Animates the line from the rod tip to target over the given seconds and keeps it drawn until
    /// canFinish allows stopping; without the line parts it ends at once and leaves lineCoroutine
    /// set.
    /// </summary>
    private IEnumerator LineRendering(Transform target, float seconds, Func<bool> canFinish, bool bPlaySplashAtEnd = false)
    {
        if (!lineRenderer || !lineStartTransform || !floatTransform)
        {
            yield break;
        }

        float startTime = Time.time;

        lineRenderer.enabled = true;

        // The loop writes indices 0 to 10, so at least 11 points are needed.
        if (lineRenderer.positionCount < 11)
        {
            lineRenderer.positionCount = 11;
        }

        float time = 0f;

        Vector3 start = floatTransform.position;

        // Zeroes the cast distance, which the driver packet passes on as the Preparing value.
        markerOutValue = 0f;

        bool bPlayedSplash = false;

        // The line runs at least its full duration and then until canFinish returns true.
        while (time <= 1f || !canFinish())
        {
            yield return null;

            lineRenderer.SetPosition(0, lineStartTransform.position);
            float elapsedTime = Time.time - startTime;
            time = (Time.time - startTime) / seconds;

            if (!bPlayedSplash && time >= 1f)
            {
                bPlayedSplash = true;
                if (bPlaySplashAtEnd && splashParticlePrefab)
                {
                    ParticleManager.Instance.PopPlayPush(splashParticlePrefab, floatTransform.position, Quaternion.identity, 1f);
                }
            }

            int index = 1;

            float angleValue = 0f;
            // Each curve is read at elapsed seconds: the cast curve until its last key, then the
            // idle curve.
            if (lineAngleCurve.length > 0)
            {
                if (elapsedTime <= lineAngleCurve.keys[lineAngleCurve.length - 1].time)
                {
                    angleValue = lineAngleCurve.Evaluate(elapsedTime);
                }
                else
                {
                    angleValue = lineAngleCurveIdle.Evaluate(elapsedTime);
                }
            }

            float angleStep = angleValue / 10f;
            Vector3 thisPoint = Vector3.Lerp(start, target.position, time);
            floatTransform.position = thisPoint;

            Vector3 startToFloat = thisPoint - lineStartTransform.position;
            var dirNorm = startToFloat.normalized;
            var dirMag = startToFloat.magnitude;

            // Point i sits at i tenths of the rod-to-float distance, rotated about x by (10-i)
            // steps: with a 30 degree curve value, point 1 is bent 27 degrees and point 10 lands
            // on the float.
            while (index <= 10)
            {
                Vector3 dirRot = Quaternion.AngleAxis((10 - index) * angleStep, Vector3.right) * dirNorm;
                Vector3 actualPosition = lineStartTransform.position + (dirRot * (0.1f * index * dirMag));
                lineRenderer.SetPosition(index, actualPosition);

                index++;
            }

            floatGameObject.SetActive(true);
        }

        lineRenderer.enabled = false;
        // Clearing the handle lets CaughtEnumerator and later casts see that no line is animating.
        lineCoroutine = null;
        floatGameObject.SetActive(false);
    }

    /// <summary>
    /// Called from the throw animation; ignored unless fishing has started, it restarts the
    /// outgoing line and starts the float coroutine once.
    /// </summary>
    public void AnimationEvent_Casting()
    {
        if (!bIsFishing)
        {
            return;
        }
        if (lineCoroutine != null)
        {
            StopCoroutine(lineCoroutine);
            lineCoroutine = null;
        }

        if (lineCoroutine == null)
        {
            Func<bool> canFinish = () =>
            {
                //Return false if fish state is meddling with the fish
                return !bIsFishing;
            };

            rodSound.PlayCastingSound();
            floatTransform.position = lineStartTransform.position;
            lineCoroutine = StartCoroutine(LineRendering(floatGameObject.transform, castingLineTime, canFinish, true));
        }    
        
        if (fishingCoroutine == null)
        {
            fishingCoroutine = StartCoroutine(Fishing());
        }
    }

    // KEEP THE DRIVER INFORMED
    private void DriverUpdatePacket()
    {
        // Sends at most one unreliable packet per 0.1 seconds to the host with the rod yaw and an
        // eased Preparing value.
        if (Time.time - driverPacketUpdateTime >= DriverPacketUpdateInterval)
        {
            driverPacketUpdateTime = Time.time;

            if (!markerHeightTransform)
            {
                return;
            }
            var forward = (markerHeightTransform.position - transform.position).normalized;
            var forwardCentered = (markerRenderer.transform.position - transform.position).normalized;

            forward.y = 0.0f;
            forwardCentered.y = 0.0f;

            // The rod yaw is the flat angle between the aim-height point and the marker as seen
            // from the rod.
            float angle = Vector3.SignedAngle(forward, forwardCentered, Vector3.up);

            rodDriverUpdatePacket.preparingValue = Mathf.MoveTowards(rodDriverUpdatePacket.preparingValue, this.markerOutValue, Time.deltaTime * 20f);
            rodDriverUpdatePacket.yRodAngle = angle;

            networkObject.SendRPCUnreliable(RPC_SERVER_DRIVER_UPDATE, RPCRecievers.Host, rodDriverUpdatePacket.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Sweeps the marker around the rod at markerMinRadius from look input scaled by the saved
    /// sensitivity; direction 0.5 places it 40 degrees off forward, and in Movement an aim press
    /// over water starts aiming.
    /// </summary>
    private void DriverUpdateMarkerPosition(Player player, bool bShowMarker = true)
    {
        markerOutValue = 0f;
        markerOutValueDir = 1;

        if (markerRenderer && markerHeightTransform)
        {
            float sensitivity = 1;
            // Reads the driver's save slot; sensitivity stays 1 when no settings exist.
            var userData = SaveGameManager.Instance.GetPlayerSettingsData(actionInteract.GetDriverController().GetPlayerSaveSelectedSlot());
            if (userData != null)
            {
                sensitivity = userData.sensitivity;
            }

            float moveX = player.GetAxisRelative(rewired_MoveX_ID, 50f);

            direction += moveX * Time.deltaTime * MarkerSpeed * sensitivity;
            direction = Mathf.Clamp(direction, -1f, 1f);

            Vector3 forward = transform.forward;
            forward.y = 0.0f;
            forward *= markerMinRadius;

            Vector3 rotateDirection = Quaternion.AngleAxis(direction * MaxRodAngle, Vector3.up) * forward;
            Vector3 rotatedPosition = transform.position + rotateDirection;

            Vector3 raycastPoint = rotatedPosition;
            raycastPoint.y = markerHeightTransform.position.y;

            // The marker is shown only over reachable water, and aiming can start only there.
            if (WaterCheck(raycastPoint, out var yPoint))
            {
                rotatedPosition.y = yPoint;
                markerRenderer.gameObject.SetActive(bShowMarker);
                if (currentState == FishingRodState.Movement)
                {
                    if (player.GetButtonDown(rewired_Aiming_ID))
                    {
                        SetCurrentState(FishingRodState.Aiming);
                    }
                }
            }
            else
            {
                markerRenderer.gameObject.SetActive(false);
            }

            markerRenderer.transform.rotation = Quaternion.identity;
            markerRenderer.transform.position = rotatedPosition;
        }
    }

    /// <summary>
    /// Builds a 0.5 wide direction window that starts at the float's bearing and opens toward the
    /// rod's forward: a float 40 degrees right gives 0.0..0.5, and 20 degrees left gives
    /// -0.25..0.25.
    /// </summary>
    private void DriverUpdateMinMaxAngle(out float minAngleValue, out float maxAngleValue)
    {
        Vector3 transform_forward = transform.forward;
        transform_forward.y = 0.0f;

        Vector3 transform_position = transform.position;
        transform_position.y = fishingPoint.y;

        Vector3 dirFishingtoRod = (fishingPoint - transform_position).normalized;

        float angle = Vector3.SignedAngle(transform_forward, dirFishingtoRod, Vector3.up) / MaxRodAngle;
        if (angle < 0f)
        {
            minAngleValue = angle;
            maxAngleValue = angle + MaxRodPullOffsetAngleValue;
        }
        else
        {
            maxAngleValue = angle;
            minAngleValue = angle - MaxRodPullOffsetAngleValue;
        }
    }

    /// <summary>
    /// Catching variant of the marker sweep: look input (ignored while reeling) plus the fish's
    /// tug, clamped to the smoothed window so the rod cannot swing away from the line.
    /// </summary>
    private void DriverUpdateMarkerPosition_Catching(Player player, float fishRodPullValue, bool bIsReelingIn, bool bShowMarker = true)
    {
        markerOutValue = 0f;
        markerOutValueDir = 1;

        DriverUpdateMinMaxAngle(out var minAngle, out var maxAngle);

        currentMinAngleCatching = Mathf.Lerp(currentMinAngleCatching, minAngle, Time.deltaTime * 5f);
        currentMaxAngleCatching = Mathf.Lerp(currentMaxAngleCatching, maxAngle, Time.deltaTime * 5f);

        if (markerRenderer && markerHeightTransform)
        {
            Vector3 fishToMarker = floatGameObject.transform.position - markerRenderer.transform.position;
            Vector3 transform_forward = rodJoint.transform.forward;
            transform_forward.y = 0.0f;

            fishToMarker.y = 0.0f;
            fishRodPullValue = Mathf.Clamp(fishRodPullValue, -MaxRodPull, MaxRodPull);

            float value = 0.0f;
            float sensitivity = 1;
            var userData = SaveGameManager.Instance.GetPlayerSettingsData(actionInteract.GetDriverController().GetPlayerSaveSelectedSlot());
            if (userData != null)
            {
                sensitivity = userData.sensitivity;
            }

            if (!bIsReelingIn)
            {
                value = player.GetAxisRelative(rewired_MoveX_ID, 50f) * sensitivity;
            }

            // The tug was capped at 0.1 above, so it moves direction by at most 0.5 per second
            // before sensitivity.
            value += fishRodPullValue * sensitivity;

            direction += value * Time.deltaTime * MarkerSpeed;
            direction = Mathf.Clamp(direction, currentMinAngleCatching, currentMaxAngleCatching);

            Vector3 forward = transform.forward;
            forward.y = 0.0f;
            forward *= markerMinRadius;

            Vector3 rotateDirection = Quaternion.AngleAxis(direction * MaxRodAngle, Vector3.up) * forward;
            Vector3 rotatedPosition = transform.position + rotateDirection;

            Vector3 raycastPoint = rotatedPosition;
            raycastPoint.y = markerHeightTransform.position.y;

            if (WaterCheck(raycastPoint, out var yPoint))
            {
                rotatedPosition.y = yPoint;
                markerRenderer.gameObject.SetActive(bShowMarker);
                if (currentState == FishingRodState.Movement)
                {
                    if (player.GetButtonDown(rewired_Aiming_ID))
                    {
                        SetCurrentState(FishingRodState.Aiming);
                    }
                }
            }
            else
            {
                markerRenderer.gameObject.SetActive(false);
            }
            
            markerRenderer.transform.rotation = Quaternion.identity;
            markerRenderer.transform.position = rotatedPosition;
        }
    }

    // HELPER METHODS
    private bool WaterCheck(Vector3 raycastPoint, out float yPoint)
    {
        yPoint = raycastPoint.y;
        if (!UnityEngine.Physics.Raycast(raycastPoint, Vector3.down, MaxValidDepth, ~waterMask, QueryTriggerInteraction.Ignore) &&
            UnityEngine.Physics.Raycast(raycastPoint, Vector3.down, out var hitInfo, MaxValidDepth, waterMask, QueryTriggerInteraction.Collide))
        {
            yPoint = hitInfo.point.y + 0.1f;
            return true;
        }
        return false;
    }

    // NETWORKING
    private IEnumerator ServerFixedUpdate()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            yield return fixedUpdate;

            if (!bIsFishing && !bIsCatching)
            {
                continue;
            }    

            float distToLastFishingPoint = (fishingPoint - transform.position).magnitude;
            if (distToLastFishingPoint >= maxDistanceTillLineSnaps)
            {
                if (bIsFishing)
                {
                    ServerRPC_StopFishing();
                }
                if (bIsCatching)
                {
                    ServerRPC_StopCatching();
                }
            }
        }
    }

    /// <summary>
    /// Applied on every peer when the host relays a start: sets the flag and float position, swaps
    /// to the working rod model, winds the reel target and plays the throw that later fires
    /// AnimationEvent_Casting.
    /// </summary>
    private void StartFishing_Internal(Vector3 centerFishingSpot, Vector3 fishingPoint)
    {
        bIsFishing = true;
        this.centerFishingSpot = centerFishingSpot;
        this.fishingPoint = fishingPoint;

        SetWorkingFishingRodVisible(true);

        CalculateFishPosition(fishingPoint);

        reelTargetRotationX = 800f;

        if (animator)
        {
            animator.SetTrigger("tThrow");
        }

        if (floatGameObject)
        {
            floatGameObject.transform.position = fishingPoint;
        }
    }

    /// <summary>
    /// Applied on every peer when the host relays a stop: hides the working rod, drops any bite
    /// wait, stops the float coroutine and plays the line returning to the rod tip.
    /// </summary>
    private void StopFishing_Internal()
    {
        bIsFishing = false;
        SetWorkingFishingRodVisible(false);
        
        FishingSystem.Instance.StopAwaitCatchable(this);

        if (fishingJobUI)
        {
            fishingJobUI.HideReadyToCatchGlyth();
        }    

        if (lineCoroutine != null)
        {
            StopCoroutine(lineCoroutine);
            lineCoroutine = null;
        }
        if (fishingCoroutine != null)
        {
            StopCoroutine(fishingCoroutine);
            fishingCoroutine = null;
        }

        if (lineCoroutine == null)
        {
            Func<bool> canFinish = () =>
            {
                return true;
            };
            rodSound.PlayReturnSound();

            lineCoroutine = StartCoroutine(LineRendering(lineStartTransform, castingLineTime, canFinish));
        }
    }

    /// <summary>
    /// Applied on every peer when the host relays a catching start: shows the slider, starts the
    /// fish sounds and loads a hidden static model of the fish under the float.
    /// </summary>
    private void StartCatching_Internal(FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable)
    {
        bIsCatching = true;
        clientCatchable = catchable;
        if (fishingJobUI)
        {
            fishingJobUI.ShowCatchingSlider();
            fishingJobUI.HideReadyToRealInGlyth();
        }

        string fishSound = catchable.GetMovementSound();
        rodSound.PlayFishMovementSound(fishSound, floatTransform.position);
        rodSound.PlayStartCatchSound(floatTransform.position);

        // Show the catchable on the screen

        if (catchable)
        {
            AssetReference addressable = catchable.GetStaticPrefab();
            if (caughtGameObject)
            {
                Addressables.ReleaseInstance(caughtGameObject);
                caughtGameObject = null;
            }
            if (addressable.RuntimeKeyIsValid())
            {
                // The model loads asynchronously; if the rod lost its driver or a different catch
                // began meanwhile, it is released instead of kept.
                addressable.InstantiateAsync(floatTransform, false).Completed += (x) =>
                {
                    if ((actionInteract && !actionInteract.GetDriverController()) || clientCatchable != catchable)
                    {
                        Addressables.ReleaseInstance(x.Result);
                        return;
                    }    

                    caughtGameObject = x.Result;
                    caughtGameObject.transform.localPosition = Vector3.zero;
                    caughtGameObject.transform.localRotation = Quaternion.identity;
                    // Kept hidden until a driver packet reports the fish as caught.
                    caughtGameObject.SetActive(false);
                };
            }
        }
        PlayRingParticle();
    }

    /// <summary>
    /// Clears catching state and the packet's catching flags so later packets stop the pull effects
    /// and sounds.
    /// </summary>
    private void StopCatching_Internal()
    {
        bIsCatching = false;
        clientCatchable = null;
        rodSound.StopFishMovementSound();

        if (fishingJobUI)
        {
            fishingJobUI.HideCatchingSlider();
        }

        rodDriverUpdatePacket.bFishPulling = false;
        rodDriverUpdatePacket.bSuccessingPullingRod = false;
        rodDriverUpdatePacket.bIsReelingIn = false;
        StopPullParticle();
        StopRingParticle();
    }

    private void PlayPullParticle()
    {
        if (splashingParticle_Pull)
        {
            splashingParticle_Pull.transform.SetPositionAndRotation(fishingPoint, Quaternion.identity);
            splashingParticle_Pull.Play();
        }
    }

    private void StopPullParticle()
    {
        if (splashingParticle_Pull)
        {
            splashingParticle_Pull.Stop();
        }
    }

    private void PlayRingParticle()
    {
        if (splashingParticle_Ring)
        {
            splashingParticle_Ring.transform.SetPositionAndRotation(fishingPoint, Quaternion.identity);
            splashingParticle_Ring.Play();
        }
    }

    private void StopRingParticle()
    {
        if (splashingParticle_Ring)
        {
            splashingParticle_Ring.Stop();
        }
    }

    /// <summary>
    /// Success and failure share one host RPC and differ only in the leading bool.
    /// </summary>
    private void ServerRPC_SuccessFullyCaughtFish(FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchable, Vector3 fishPosition)
    {
        networkObject.SendRPC(RPC_SERVER_CAUGHT_SUCCESS_FAIL, RPCRecievers.Host, true, fishAreaScriptableObject.GetUniqueID(), (sbyte)fishAreaScriptableObject.GetFishCatchableIndex(fishCatchable), fishPosition);
    }

    private void ServerRPC_FailedCaughtFish(FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchable, Vector3 fishPosition)
    {
        networkObject.SendRPC(RPC_SERVER_CAUGHT_SUCCESS_FAIL, RPCRecievers.Host, false, fishAreaScriptableObject.GetUniqueID(), (sbyte)fishAreaScriptableObject.GetFishCatchableIndex(fishCatchable), fishPosition);
    }

    private void ServerRPC_StartFishing(Vector3 centerFishingSpot, Vector3 fishingSpot)
    {
        // Each start/stop carries the network timestep so receivers can drop messages older than
        // one already applied.
        networkObject.SendRPC(RPC_SERVER_STARTSTOP_FISHING, RPCRecievers.Host, HawkNetworkManager.DefaultInstance.GetTimestep(), true, centerFishingSpot, fishingSpot);
    }

    private void ServerRPC_StopFishing()
    {
        networkObject.SendRPC(RPC_SERVER_STARTSTOP_FISHING, RPCRecievers.Host, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
    }

    /// <summary>
    /// Sends a catching start only for a known fish while fishing; the fish travels as its area id
    /// plus its index in that area.
    /// </summary>
    private void ServerRPC_StartCatching(FishAreaScriptableObject fishArea, FishCatchableScriptableObject catchable)
    {
        if (catchable)
        {
            if (bIsFishing)
            {
                sbyte index = (sbyte)fishArea.GetFishCatchableIndex(catchable);
                networkObject.SendRPC(RPC_SERVER_STARTSTOP_CATCHING, RPCRecievers.Host, HawkNetworkManager.DefaultInstance.GetTimestep(), true, fishArea.GetUniqueID(), index);
            }    
            else
            {
                Debug.LogError("You must be fishing first before you can start catching");
            }
        }
        else
        {
            Debug.LogError("Catchable is null");
        }
    }

    private void ServerRPC_StopCatching()
    {
        networkObject.SendRPC(RPC_SERVER_STARTSTOP_CATCHING, RPCRecievers.Host, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
    }

    /// <summary>
    /// Runs on the catching player's peer after a spawn: reads the player id first and, if local,
    /// resolves the fish to prompt the unlock and count it for the first active fishing mission.
    /// </summary>
    private void ClientSuccessfullyCaughtFish(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        uint networkID = reader.ReadUInt32();
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
        if (playerController && playerController.IsLocal())
        {
            uint fishAreaUniqueID = reader.ReadUInt32();

            FishAreaScriptableObject fishArea = FishingSystem.Instance.GetFishAreaByUniqueID(fishAreaUniqueID);
            if (fishArea)
            {
                sbyte fishIndex = reader.ReadSByte();
                FishCatchableScriptableObject catchable = fishArea.GetFishCatchableByIndex(fishIndex);
                if (catchable)
                {
                    PlayerControllerUnlocker playerUnlocker = playerController.GetPlayerControllerUnlocker();
                    if (playerUnlocker)
                    {
                        playerUnlocker.PromptFishCaught(catchable);
                    }    

                    //Increment fish mission
                    WorldMissionFishing worldMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionFishing>();
                    if (worldMission)
                    {
                        worldMission.IncrementCaughtCount(catchable.GetAssetid(), playerController);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Host side of the result: accepted only from the current driver's owner, it stops fishing and
    /// catching for all and forwards the result for the success or failure sound.
    /// </summary>
    private void ServerCaughtSuccessFail(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!actionInteract || !actionInteract.GetDriverController())
            return;

        if (actionInteract.GetDriverController().networkObject.GetOwner() != info.sender)
            return;

        ServerRPC_StopFishing();
        ServerRPC_StopCatching();
        bool bCaught = reader.ReadBoolean();
        uint fishAreaUniqueID = reader.ReadUInt32();
        sbyte fishIndex = reader.ReadSByte();
        Vector3 fishingPoint = reader.ReadVector3();

        if (bCaught)
        {
            networkObject.SendRPC(RPC_CLIENT_CAUGHT_FISH_SUCCESS, RPCRecievers.Server, fishAreaUniqueID, fishIndex, fishingPoint);
        }
        else
        {
            networkObject.SendRPC(RPC_CLIENT_CAUGHT_FISH_FAIL, RPCRecievers.Server, fishAreaUniqueID, fishIndex, fishingPoint);
        }
    }    
    
    /// <summary>
    /// Plays the fish's failure sound at the reported point if the message came from the host and
    /// the fish resolves.
    /// </summary>
    private void ClientCaughtFishFail(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        FishAreaScriptableObject fishArea = FishingSystem.Instance.GetFishAreaByUniqueID(reader.ReadUInt32());
        if (fishArea)
        {
            FishCatchableScriptableObject fishCatchable = fishArea.GetFishCatchableByIndex(reader.ReadSByte());
            if (fishCatchable)
            {
                fishCatchable.PlayFailureSound(reader.ReadVector3());
            }
        }
    }

    /// <summary>
    /// Plays the fish's success sound at the reported point if the message came from the host and
    /// the fish resolves.
    /// </summary>
    private void ClientCaughtFishSuccess(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        FishAreaScriptableObject fishArea = FishingSystem.Instance.GetFishAreaByUniqueID(reader.ReadUInt32());
        if (fishArea)
        {
            FishCatchableScriptableObject fishCatchable = fishArea.GetFishCatchableByIndex(reader.ReadSByte());
            if (fishCatchable)
            {
                fishCatchable.PlaySuccessSound(reader.ReadVector3());
            }
        }
    }

    /// <summary>
    /// Host spawn of a caught fish, accepted only from the driver's owner; with a valid fish and
    /// spawn point the exit waits for the spawn callback, otherwise the driver is asked to exit at
    /// once.
    /// </summary>
    private void ServerCaughtFish(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!actionInteract)
            return;

        if (!actionInteract.GetDriverController())
            return;

        if (actionInteract.GetDriverController().networkObject.GetOwner() != info.sender)
            return;

        PlayerController driverController = actionInteract.GetDriverController();
        uint fishAreaUniqueID = reader.ReadUInt32();
        FishAreaScriptableObject fishAreaScriptable = FishingSystem.Instance.GetFishAreaByUniqueID(fishAreaUniqueID);

        if (fishAreaScriptable)
        {
            bool bSpawnedFish = false;

            //Calculate the catchable index     
            sbyte index = reader.ReadSByte();
            var fishCatchable = fishAreaScriptable.GetFishCatchableByIndex(index);

            if (fishCatchable && spawnCatchableTransform)
            {
                bSpawnedFish = true;
                //Spawn the catchable

                NetworkPrefab.SpawnNetworkPrefab(fishCatchable.GetDynamicPrefab(), (x) =>
                {
                    if (driverController && fishAreaScriptable && x)
                    {
                        var fishingFish = x.gameObject.AddComponent<FishingFish>();
                        if (fishingFish)
                        {
                            fishingFish.SetData(fishAreaScriptable, fishCatchable);
                            onServerFishCaught?.Invoke(driverController, fishingFish);
                        }

                        if (bSpawnedFish)
                        {
                            actionInteract.RequestExit(actionInteract.GetDriverController());
                        }

                        networkObject.SendRPC(RPC_CLIENT_SUCCESSFULLY_CAUGHT_FISH, driverController.networkObject.GetOwner(), driverController.networkObject.GetNetworkID(),
                            fishAreaScriptable.GetUniqueID(), index);
                    }
                }, spawnCatchableTransform.position, spawnCatchableTransform.rotation, null, bServerSpawnFishUsingChunkSystem, false, false, true);
            }

            if (!bSpawnedFish)
            {
                actionInteract.RequestExit(actionInteract.GetDriverController());
            }
        }
    }

    public void SetServerSpawnFishUsingChunkSystem(bool bServerSpawnFishUsingChunkSystem)
    {
        this.bServerSpawnFishUsingChunkSystem = bServerSpawnFishUsingChunkSystem;
    }

    /// <summary>
    /// Last applied catching timestamps on this peer and on the host; equal timestamps are still
    /// applied, only older ones are dropped.
    /// </summary>
    private ulong clientStartStopCatchingStamp;
    private ulong serverStartStopCatchingStamp;
    /// <summary>
    /// Applies a relayed catching start or stop only when it changes bIsCatching; a start whose
    /// area or fish does not resolve is ignored.
    /// </summary>
    private void ClientStartStopCatching(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestamp = reader.ReadUInt64();

        if (timestamp < clientStartStopCatchingStamp)
        {
            return;
        }

        clientStartStopCatchingStamp = timestamp;

        bool bStart = reader.ReadBoolean();

        if (bIsCatching != bStart)
        {
            if (bStart)
            {
                FishAreaScriptableObject fishArea = FishingSystem.Instance.GetFishAreaByUniqueID(reader.ReadUInt32());
                if (fishArea)
                {
                    FishCatchableScriptableObject catchable = fishArea.GetFishCatchableByIndex(reader.ReadSByte());
                    if (catchable)
                    {
                        StartCatching_Internal(fishArea, catchable);
                    }
                }    
            }
            else
            {
                StopCatching_Internal();
            }
        }
    }

    /// <summary>
    /// Host gate for catching requests: non-host senders must own the current driver, stale
    /// timestamps are dropped, and a real change is relayed to all with a new timestep.
    /// </summary>
    private void ServerStartStopCatching(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            if (!actionInteract || !actionInteract.GetDriverController())
            {
                return;
            }
            if (actionInteract.GetDriverController().networkObject.GetOwner() != info.sender)
            {
                return;
            }
        }    
        ulong timestamp = reader.ReadUInt64();

        if (timestamp < serverStartStopCatchingStamp)
        {
            return;
        }

        serverStartStopCatchingStamp = timestamp;

        bool bStart = reader.ReadBoolean();

        if (bIsCatching != bStart)
        {
            if (bStart)
            {
                uint fishAreaUniqueID = reader.ReadUInt32();
                sbyte fishIndex = reader.ReadSByte();
                networkObject.SendRPC(RPC_CLIENT_STARTSTOP_CATCHING, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bStart, fishAreaUniqueID, fishIndex);
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_STARTSTOP_CATCHING, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bStart);
            }
        }
    }

    /// <summary>
    /// Applies a relayed driver packet: non-owners adopt it, and everyone drives the rod joint,
    /// animator, caught model, pull splash and sounds from it.
    /// </summary>
    private void ClientDriverUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!actionInteract.GetDriverController())
        {
            return;
        }

        FishingRodDriverUpdatePacket rodDriverUpdatePacket = reader.ReadSubHawkMessage<FishingRodDriverUpdatePacket>();

        //Only do this if you aren't the owner
        if (!actionInteract.GetDriverController().networkObject.IsOwner())
        {
            // The owner keeps its own packet so a delayed echo never overwrites values it has
            // written since.
            this.rodDriverUpdatePacket = rodDriverUpdatePacket;
        }

        if (rodJoint)
        {
            // Move the rod
            JointSpring spring = rodJoint.spring;
            // The rod yaw and Preparing value come from the received packet even on the owner.
            spring.targetPosition = rodDriverUpdatePacket.yRodAngle;
            rodJoint.spring = spring;

            if (animator)
            {
                float preparing = animator.GetFloat("Preparing");
                preparing = Mathf.MoveTowards(preparing, rodDriverUpdatePacket.preparingValue, Time.deltaTime * 10);
                animator.SetFloat("Preparing", preparing);
            }    
        }    
        
        if (caughtGameObject)
        {
            caughtGameObject.SetActive(this.rodDriverUpdatePacket.bFishCaught);
        }

        if (this.rodDriverUpdatePacket.bFishPulling && actionInteract && actionInteract.GetDriverController())
        {
            PlayPullParticle();
        }
        else
        {
            StopPullParticle();
        }

        rodSound.SoundUpdate(actionInteract, this.rodDriverUpdatePacket);
    }

    private ulong startStopStamp;
    private ulong serverStartStopStamp;
    /// <summary>
    /// Applies a relayed fishing start with its anchor and float point, or a stop, unless its
    /// timestamp is older than the last one applied.
    /// </summary>
    private void ClientStartStopFishing(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestamp = reader.ReadUInt64();

        if (timestamp < startStopStamp)
        {
            return;
        }

        startStopStamp = timestamp;

        if (reader.ReadBoolean())
        {
            Vector3 centerFishingSpot = reader.ReadVector3();
            Vector3 fishingSpot = reader.ReadVector3();
            StartFishing_Internal(centerFishingSpot, fishingSpot);
        }
        else
        {
            StopFishing_Internal();   
        }        
    }

    /// <summary>
    /// Host gate for fishing requests, like ServerStartStopCatching, except that the start relay
    /// forwards the two points read from the request.
    /// </summary>
    private void ServerStartStopFishing(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            if (!actionInteract || !actionInteract.GetDriverController())
            {
                return;
            }
            if (actionInteract.GetDriverController().networkObject.GetOwner() != info.sender)
            {
                return;
            }
        }    
        ulong timestamp = reader.ReadUInt64();

        if (timestamp < serverStartStopStamp)
        {
            return;
        }

        serverStartStopStamp = timestamp;

        bool bStart = reader.ReadBoolean();

        if (bIsFishing != bStart)
        {
            if (bStart)
            {
                // The two reads run in argument order, so the anchor stays first and the float
                // point second.
                networkObject.SendRPC(RPC_CLIENT_STARTSTOP_FISHING, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bStart, reader.ReadVector3(), reader.ReadVector3());
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_STARTSTOP_FISHING, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bStart);
            }
        }
    }

    /// <summary>
    /// Host relay for driver packets: only packets from the driver's owner are forwarded, as raw
    /// bytes and unreliably.
    /// </summary>
    private void ServerDriverUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer() == false)
            return;
        if (!actionInteract)
            return;

        var driverController = actionInteract.GetDriverController();
        if (!driverController)
            return;

        if (driverController.networkObject.GetOwner() == info.sender)
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_DRIVER_UPDATE, RPCRecievers.Server, reader.ReadBytesAndSize());
        }
    }

    /// <summary>
    /// Entering Aiming drops any pending bite so a new cast never starts with an old fish.
    /// </summary>
    private void SetCurrentState(FishingRodState state)
    {
        this.currentState = state;

        if (state == FishingRodState.Aiming)
        {
            readyCatchable = null;
            readyFishArea = null;
            readyCatchable_Difficulty = null;
        }
    }

    /// <summary>
    /// Swaps between the idle and working rod models; showing the working one also resets the reel
    /// to zero rotation.
    /// </summary>
    private void SetWorkingFishingRodVisible(bool bIsVisible)
    {
        if (bIsVisible)
        {
            if (nonWorkingFishingRod)
            {
                nonWorkingFishingRod.enabled = false;
            }

            if (workingFishingRodReel)
            {
                workingFishingRodReel.transform.localRotation = Quaternion.identity;
                reelCurrentRotationX = 0f;
            }    

            if (workingFishingRod)
            {
                workingFishingRod.SetActive(true);
            }
        }
        else
        {
            if (nonWorkingFishingRod)
            {
                nonWorkingFishingRod.enabled = true;
            }

            if (workingFishingRod)
            {
                workingFishingRod.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Editor gizmos: the red line shows WaterCheck's reach below the aim point and the green
    /// spheres show the min and max cast radii.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (markerHeightTransform)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawLine(markerHeightTransform.transform.position, markerHeightTransform.transform.position + Vector3.down * MaxValidDepth);
        }

        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, markerMaxRadius);
        Gizmos.DrawWireSphere(transform.position, markerMinRadius);
    }
}
