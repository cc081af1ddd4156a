/*
 * Adds landing-gear control and thrust visuals to a jet plane. Each frame it reads the movement
 * component's visual state: thrust particles follow the accelerate flag, and the gear input hint
 * is refreshed on landing or takeoff, because the hint is offered to the local driver only while
 * airborne. A gear change is applied locally first. Then the server broadcasts it, or a client
 * driver asks the server, which checks the sender before applying and broadcasting. The gear state
 * sets an animator flag and the movement component's forward speed cap.
 */
using UnityEngine;
using HawkNetworking;
using Rewired;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerPlane))]
public class PlayerPlaneJet : HawkNetworkSubBehaviour
{
    [SerializeField] ParticleSystem[] thrustParticles;

    [SerializeField, FMODUnity.EventRef]
    string gearUpSound = "event:/Vehicles/FighterJet_GearUp";

    [SerializeField, FMODUnity.EventRef]
    string gearDownSound = "event:/Vehicles/FighterJet_GearDown";

    [SerializeField] float gearDownForwardMaxSpeed = 50;
    [SerializeField] float gearUpForwardMaxSpeed = 100;

    const string ToggleGearsAction = "Vehicle_Special_1";
    /// <summary>
    /// Gears start down, matching what the server forces whenever the seat empties.
    /// </summary>
    bool bGearsDown = true;

    /// <summary>
    /// Last grounded state seen in Update; it decides whether the gear hint is shown.
    /// </summary>
    bool bGroundedPrevious = true;

    byte RPC_CLIENT_SET_GEARS_DOWN;

    PlayerPlane playerPlane;
    PlayerPlaneMovement playerPlaneMovement;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_GEARS_DOWN = networkObject.RegisterRPC(ClientSetGearsDown);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        this.playerPlane = GetComponent<PlayerPlane>();
        this.playerPlane.onPlayerDriverChanged += OnPlayerDriverChanged;
        this.playerPlane.onVehicleEnabledChanged += OnVehicleEnabledChanged;

        this.playerPlaneMovement = GetComponent<PlayerPlaneMovement>();
    }

    void OnDisable()
    {
        // Removes the local driver's gear hint when this component is disabled, for example
        // through OnVehicleEnabledChanged.
        if (playerPlane != null)
        {
            PlayerController driverPlayerController = playerPlane.GetDriverPlayerController();
            if (driverPlayerController && driverPlayerController.IsLocal())
            {
                OnStopControlling(driverPlayerController);
            }
        }
    }

    void Update()
    {
        if(this.playerPlaneMovement)
        {
            PlaneVisualsUpdate planeVisualsUpdate = this.playerPlaneMovement.GetPlaneVisualsUpdate();

            // Runs every frame, so thrust emission follows the accelerate flag as it changes.
            SetThrustParticlesEnabled(planeVisualsUpdate.bAccelerate);

            // Grounded changed?
            if(bGroundedPrevious != planeVisualsUpdate.bIsGrounded)
            {
                bGroundedPrevious = planeVisualsUpdate.bIsGrounded;

                // Update controll
                RefreshControling();
            }
        }
    }

    void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Disabling the component stops Update, so particles are switched off here rather than
        // left in their last state.
        enabled = bVehicleEnabled;
        SetThrustParticlesEnabled(false);
    }

    void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Clear old
        if (previousDriver && previousDriver.IsLocal())
        {
            OnStopControlling(previousDriver);
        }

        // Set new
        if (currentDriver && currentDriver.IsLocal())
        {
            OnStartControlling(currentDriver);
        }

        // Only the server lowers the gears when the seat empties; the change reaches clients
        // through the broadcast in SetGearsDown.
        if(!currentDriver && networkObject != null && networkObject.IsServer())
        {
            SetGearsDown(true);
        }
    }

    void RefreshControling()
    {
        if (this.playerPlane)
        {
            PlayerController driverPlayerController = playerPlane.GetDriverPlayerController();
            if (driverPlayerController && driverPlayerController.IsLocal())
            {
                // Removing and re-adding the hint makes it match the current grounded and gear
                // state, for example dropping it on landing or flipping its label.
                OnStopControlling(driverPlayerController);
                OnStartControlling(driverPlayerController);
            }
        }
    }

    void OnStartControlling(PlayerController currentDriver)
    {
        if (!currentDriver || !currentDriver.IsLocal())
            return;

        var playerControllerInputHint = currentDriver.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            // No hint is added while grounded, so gears can only be toggled in the air. The label
            // names the action a press would perform.
            if(!bGroundedPrevious)
                playerControllerInputHint.AddHint(this, ToggleGearsAction, bGearsDown ? "Gears up" : "Gears down", ToggleGearsUpdate);
        }
    }

    void OnStopControlling(PlayerController previousDriver)
    {
        if (!previousDriver || !previousDriver.IsLocal())
            return;

        var playerControllerInputHint = previousDriver.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, ToggleGearsAction);
        }
    }

    void ToggleGearsUpdate(InputHintData hintData, Player player)
    {
        if (player.GetButtonDown(hintData.actionName))
        {
            ToggleGears();
        }
    }

    public void PlayGearUpSound()
    {
        // An attached one-shot follows the plane's position while it plays.
        FMODUnity.RuntimeManager.PlayOneShotAttached(gearUpSound, this.gameObject);
    }

    public void PlayGearDownSound()
    {
        FMODUnity.RuntimeManager.PlayOneShotAttached(gearDownSound, this.gameObject);
    }

    void ClientSetGearsDown(HawkNetReader reader, HawkRPCInfo info)
    {
        // The received value shadows the field, which changes only through SetGearsDown_Internal.
        bool bGearsDown = reader.ReadBoolean();

        if (networkObject.IsServer())
        {
            if (this.playerPlane)
            {
                PlayerController pilot = this.playerPlane.GetDriverPlayerController();
                // The server accepts the request only from the owner of the current pilot's
                // network object, then applies and rebroadcasts it through SetGearsDown.
                if (pilot && pilot.networkObject.GetOwner() == info.sender)
                {
                    SetGearsDown(bGearsDown);
                }
            }
        }
        else
        {
            // Clients apply the server's value directly and send nothing back.
            SetGearsDown_Internal(bGearsDown);
        }
    }

    void SetThrustParticlesEnabled(bool bEnabled)
    {
        if (thrustParticles == null)
            return;

        if (bEnabled)
        {
            for (int i = 0; i < thrustParticles.Length; i++)
            {
                var particle = thrustParticles[i];
                // Particle system already enabled, restart the emission,
                // leave the particles intact
                if (particle.isPlaying)
                {
                    var particleEmission = particle.emission;
                    particleEmission.enabled = true;
                }
                else
                {
                    particle.Play();
                }
            }
        }
        else
        {
            for (int i = 0; i < thrustParticles.Length; i++)
            {
                var particle = thrustParticles[i];
                // Stop emitting, leave existing particles
                if (particle.isPlaying)
                {
                    var particleEmission = particle.emission;
                    particleEmission.enabled = false;
                }
            }
        }
    }

    void ToggleGears()
    {
        SetGearsDown(!IsGearsDown());
    }

    void SetGearsDown(bool bGearsDown)
    {
        if (networkObject == null)
            return;

        // The state is applied before anything is sent, so the local driver sees the change at
        // once.
        SetGearsDown_Internal(bGearsDown);

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_GEARS_DOWN, true, RPCRecievers.OthersInScope, bGearsDown);
        }
        else
        {
            if (this.playerPlane)
            {
                PlayerController driverPlayerController = this.playerPlane.GetDriverPlayerController();
                if (driverPlayerController && driverPlayerController.IsLocal())
                {
                    // A client that is not the local driver changes only its own copy and sends
                    // nothing.
                    networkObject.SendRPC(RPC_CLIENT_SET_GEARS_DOWN, RPCRecievers.Server, bGearsDown);
                }
            }
        }
    }

    void SetGearsDown_Internal(bool bGearsDown)
    {
        this.bGearsDown = bGearsDown;

        var animator = GetComponent<Animator>();
        if (animator)
        {
            animator.SetBool("bGearsDown", bGearsDown);
        }

        if (this.playerPlaneMovement)
        {
            // Example: with the default values, lowered gears cap forward speed at 50 and raised
            // gears at 100.
            this.playerPlaneMovement.SetForwardMaxSpeed(bGearsDown ? gearDownForwardMaxSpeed : gearUpForwardMaxSpeed);
        }

        // Refreshing flips the hint label between Gears up and Gears down to match the new state.
        RefreshControling();
    }

    public bool IsGearsDown()
    {
        return bGearsDown;
    }
}
