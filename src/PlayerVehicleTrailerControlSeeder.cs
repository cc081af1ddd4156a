/*
 * Seeder trailer. The local driver's toggle hint asks the server to flip the seeder. After
 * checking that the sender owns the connected driver or is the host, the server relays the new
 * state to the other peers. Applying that state switches the seed impactor, particles, looping
 * sound, blade spin and a 10 mph cap on the towing road vehicle, then rebuilds hints so the toggle
 * text matches. On detach, the server requests the seeder off.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleTrailerControlSeeder : PlayerVehicleTrailerControl
{
    const string ToggleSeeder = "Vehicle_Special_1";
    /// <summary>
    /// Blade spin in degrees per second about the blade's own up axis; at 60 fps each frame turns
    /// it about 3.3 degrees.
    /// </summary>
    const float BladeSpeed = 200f;

    byte RPC_SERVER_REQUEST_SEEDER_CHANGED;
    byte RPC_CLIENT_SEEDER_CHANGED;

    [SerializeField]
    MeshGroundDisplacementImpactor seedImpactor;
    [SerializeField]
    ParticleSystem seedParticleSystem;
    [SerializeField]
    Transform seedBladeTransform;

    [SerializeField]
    [FMODUnity.EventRef]
    string seedSound = "event:/Vehicles/Farming_Seeding";

    bool bSeederOn;

    FMOD.Studio.EventInstance seedSoundInstance;

    protected override void Awake()
    {
        base.Awake();

        // Starts off locally before any network state arrives, hiding the impactor and stopping
        // effects.
        SetSeederOn_Internal(false);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_REQUEST_SEEDER_CHANGED = networkObject.RegisterRPC(ServerRequestSeederChanged);
        RPC_CLIENT_SEEDER_CHANGED = networkObject.RegisterRPC(ClinetSeederChanged);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (seedSoundInstance.isValid())
        {
            seedSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            seedSoundInstance.release();
        }
    }

    void Update()
    {
        if (bSeederOn && seedBladeTransform)
        {
            // Right-multiplying applies the turn in the blade's local space.
            seedBladeTransform.transform.rotation *= Quaternion.AngleAxis( Time.deltaTime * BladeSpeed, Vector3.up );
        }
    }

    protected override void OnStartControling(PlayerController driverController)
    {
        PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            string text = null;
            if (bSeederOn)
            {
                text = "Turn off seeder";
            }
            else
            {
                text = "Turn on seeder";
            }

            // The text reflects the state at the moment the hint is added, and RefreshControling
            // re-adds it after each change.
            inputHint.AddHint(this, ToggleSeeder, text, OnToggleSeederAction, GetConnectedLayer(), false);
        }
    }

    protected override void OnStopControling(PlayerController driverController)
    {
        PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            inputHint.RemoveHint(this, ToggleSeeder);
        }
    }

    void OnToggleSeederAction(InputHintData hintData, Rewired.Player player)
    {
        if (player.GetButtonDown(hintData.actionName))
        {
            // Only sends a request; the local flag changes when the relayed message arrives.
            SetSeederOn(!bSeederOn);
        }
    }

    protected override void OnTrailerDisconnected()
    {
        base.OnTrailerDisconnected();

        // Only the server asks for the seeder off on detach, through the same request path a
        // driver uses.
        if (networkObject != null && networkObject.IsServer())
        {
            SetSeederOn(false);
        }
    }

    void SetSeederOn(bool bSeederOn)
    {
        if (networkObject != null)
        {
            // Always addressed to the server, even when the server itself is the sender.
            networkObject.SendRPC(RPC_SERVER_REQUEST_SEEDER_CHANGED, RPCRecievers.Server, bSeederOn);
        }
    }

    void SetSeederOn_Internal(bool bSeederOn)
    {
        this.bSeederOn = bSeederOn;

        if (seedImpactor)
        {
            seedImpactor.gameObject.SetActive(bSeederOn);
        }

        if (seedParticleSystem)
        {
            if (bSeederOn)
            {
                seedParticleSystem.Play();
            }
            else
            {
                seedParticleSystem.Stop();
            }

        }

        if (bSeederOn)
        {
            if (!seedSoundInstance.isValid())
            {
                seedSoundInstance = FMODUnity.RuntimeManager.CreateInstance(seedSound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(seedSoundInstance, transform, rigidbody);
                seedSoundInstance.start();
            }

            // The cap uses the parent at apply time; with no road-vehicle parent nothing is
            // capped.
            PlayerVehicleRoad parentRoad = GetParentVehicle() as PlayerVehicleRoad;
            if (parentRoad)
            {
                PlayerVehicleRoadMovement roadMovement = parentRoad.GetComponent<PlayerVehicleRoadMovement>();
                if (roadMovement)
                {
                    roadMovement.SetTopSpeedMPH(10);
                }
            }
        }
        else
        {
            if (seedSoundInstance.isValid())
            {
                seedSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                seedSoundInstance.release();
                seedSoundInstance.clearHandle();
            }

            
            PlayerVehicleRoad parentRoad = GetParentVehicle() as PlayerVehicleRoad;
            if (parentRoad)
            {
                PlayerVehicleRoadMovement roadMovement = parentRoad.GetComponent<PlayerVehicleRoadMovement>();
                if (roadMovement)
                {
                    roadMovement.Reset();
                }
            }
        }

        // Rebuilds hints so the toggle text flips, for example from "Turn on seeder" to "Turn off
        // seeder".
        RefreshControling();
}

    void ServerRequestSeederChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        // Rejected when there is no connected driver, or when the sender is neither the driver's
        // owner nor the host.
        if (!GetConnectedDriver()) return;
        if (GetConnectedDriver().networkObject.GetOwner() != info.sender && !info.sender.IsHost) return;

        if (!networkObject.IsServer()) return;

        // The requested bool is read only after the checks and is forwarded unchanged.
        networkObject.SendRPC(RPC_CLIENT_SEEDER_CHANGED, true, RPCRecievers.Others, reader.ReadBoolean());
    }

    void ClinetSeederChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        // Applies whatever state is relayed, with no further checks.
        SetSeederOn_Internal(reader.ReadBoolean());
    }
}
