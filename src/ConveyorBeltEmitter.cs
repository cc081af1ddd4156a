/*
 * Drives a belt sound from a conveyor belt's state. Turning the belt on starts playback and pushes
 * the current speed, and turning it off triggers the cue. Speed changes update the event's "Speed"
 * parameter.
 */
using UnityEngine;

/// <summary>
/// Plays the conveyor belt sound and keeps its speed parameter up to date
/// </summary>
[RequireComponent(typeof(ConveyorBeltPlatform))]
public class ConveyorBeltEmitter : MonoBehaviour
{
    [SerializeField] private WobblySoundEmitter soundEmitter;

    private ConveyorBeltPlatform conveyorBeltPlatform;

    private void Start()
    {
        conveyorBeltPlatform = GetComponent<ConveyorBeltPlatform>();
        OnConveyorBeltOnChanged(conveyorBeltPlatform.IsOn());
        conveyorBeltPlatform.onConveyorBeltOnChanged += OnConveyorBeltOnChanged;
        conveyorBeltPlatform.onConveyorBeltCurrentSpeedChanged += OnConveyorBeltCurrentSpeedChanged;
    }

    private void OnConveyorBeltCurrentSpeedChanged(float currentSpeed)
    {
        // The speed passed in is not used, because the value is read back from the platform. The
        // parameter is written only while the event instance is valid.
        FMOD.Studio.EventInstance conveyorBeltEventInstance = soundEmitter.GetEventInstance();
        if (conveyorBeltEventInstance.isValid())
            conveyorBeltEventInstance.setParameterByName("Speed", conveyorBeltPlatform.GetCurrentSpeed());
    }

    private void OnConveyorBeltOnChanged(bool bOn)
    {
        if (bOn)
        {
            soundEmitter.Play();
            // Pushed right after Play so the new instance starts at the current speed instead of
            // waiting for the next change.
            OnConveyorBeltCurrentSpeedChanged(conveyorBeltPlatform.GetCurrentSpeed());
        }
        else
        {
            soundEmitter.TriggerCue();
        }
    }
}
