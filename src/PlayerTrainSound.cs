/*
 * Owns the FMOD engine loop and horn loop for one train part. Each loop is created on demand and
 * its handle cleared when stopped, so a valid handle means the loop is on, and a repeated on or
 * off call does nothing. The engine's VehicleSpeed parameter id is looked up once in NetworkStart
 * and then set from the speed PlayerTrain forwards. Destroying the component stops both loops
 * immediately.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class PlayerTrainSound : PlayerVehicleSound
{
    [Header("Events")]
    [SerializeField][EventRef] private string vehicleEngineEvent = "event:/Vehicles/Engine_SteamTrain";
    [SerializeField][EventRef] private string vehicleHornEvent = "event:/Vehicles/Horns/TrainWhistleLoop_1";

    private EventInstance e_VehicleEngine;
    private FMOD.Studio.PARAMETER_ID p_VehicleEngine_VehicleSpeed;

    private EventInstance e_VehicleHorn;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        FMOD.Studio.PARAMETER_DESCRIPTION parameterDescription;
        FMODUnity.RuntimeManager.GetEventDescription(vehicleEngineEvent)
            .getParameterDescriptionByName("VehicleSpeed", out parameterDescription);

        // The cached id lets SetCurrentSpeed skip a lookup by name on every update.
        p_VehicleEngine_VehicleSpeed = parameterDescription.id;
    }

    public void Horn(bool bHornOn)
    {
        if (bHornOn)
        {
            // on
            if (!e_VehicleHorn.isValid())
            {
                // Only one horn instance exists at a time, since creation happens only while the
                // handle is invalid.
                e_VehicleHorn = CreateAudioEvent(vehicleHornEvent);

                if (e_VehicleHorn.isValid())
                {
                    e_VehicleHorn.start();
                }
            }
        }
        else
        {
            // off
            if (e_VehicleHorn.isValid())
            {
                DestroyAudioEvent_Stop(e_VehicleHorn);
                // Clearing the handle makes isValid false, so the next Horn(true) creates a fresh
                // instance.
                e_VehicleHorn.clearHandle();
            }
        }
    }

    public void TurnEngineOn()
    {
        if (e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent);

        if (e_VehicleEngine.isValid())
        {
            // start engine
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0.0f);
            e_VehicleEngine.start();
        }
    }

    public void TurnEngineOff(bool bImmediate = false)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        if (bImmediate)
        {
            DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
        else
        {
            // A non-immediate stop first drops the speed parameter to zero.
            SetCurrentSpeed(0f);
            DestroyAudioEvent_Stop(e_VehicleEngine);
        }

        e_VehicleEngine.clearHandle();
    }

    public void SetCurrentSpeed(float currentSpeed)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, currentSpeed);
    }

    public void Cleanup()
    {
        Horn(false);
        // Stops immediately, for teardown.
        TurnEngineOff(true);
    }

    private void OnDestroy()
    {
        Cleanup();
    }
}
