/*
 * Plays a looping FMOD event for a pet, plus one-shot flourish and movement sounds, all routed
 * through a sound room. The loop is created on enable through PerFrameManager and stopped and
 * released on disable, while PetMovement sets its IsIdle, IsResting and Speed parameters. The last
 * idle and resting values are remembered and reapplied whenever an instance is created. Parameter
 * ids are looked up once, lazily, from the event description.
 */
using FMODUnity;
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class PetSound : MonoBehaviour
{
    [SerializeField, EventRef]
    string petSound;

    [SerializeField, EventRef]
    string petFlourish;

    [SerializeField, EventRef]
    string petMovement;

    [SerializeField]
    SoundRoomData soundRoom;

    [SerializeField, Tooltip("When the pet sound needs to sync to an animation and so needs to be a oneshot.")]
    bool bUsePetSoundOneshot;

    FMOD.Studio.PARAMETER_ID petSound_IsIdle_id;
    FMOD.Studio.PARAMETER_ID petSound_IsResting_id;
    FMOD.Studio.PARAMETER_ID petSound_Speed_id;

    FMOD.Studio.EventInstance petSoundInstance;

    bool bIsIdling;
    bool bIsResting;
    float time;
    bool bPetInit;

    /// <summary>
    /// Runs once; the parameter ids keep their defaults if petSound is empty.
    /// </summary>
    void Init()
    {
        if (bPetInit) { return; }
        bPetInit = true;

        if (petSound != null && petSound.Length > 0)
        {
            FMOD.Studio.PARAMETER_DESCRIPTION paramDesc;
            FMOD.Studio.EventDescription eventDescription = RuntimeManager.GetEventDescription(petSound);

            eventDescription.getParameterDescriptionByName("IsIdle", out paramDesc);
            petSound_IsIdle_id = paramDesc.id;

            eventDescription.getParameterDescriptionByName("IsResting", out paramDesc);
            petSound_IsResting_id = paramDesc.id;

            eventDescription.getParameterDescriptionByName("Speed", out paramDesc);
            petSound_Speed_id = paramDesc.id;
        }
    }

    void OnEnable()
    {
        // Deferred, so StartPetSound rechecks that the object still exists and is active when it
        // runs.
        PerFrameManager.Run(StartPetSound);
    }

    void OnDisable()
    {
        StopPetSound();
    }

    void StartPetSound()
    {
        if (!this || !gameObject) { return; }

        Init();

        // Returns early if an instance already exists, so repeated enables do not stack loops.
        if (petSoundInstance.isValid() || petSound == null || petSound.Length <= 0 || !gameObject.activeInHierarchy) { return; }

        petSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, petSound);
        RuntimeManager.AttachInstanceToGameObject(petSoundInstance, transform);

        // Reapplies idle and resting values that were set before the instance existed.
        SetIsIdling(bIsIdling);
        SetIsResting(bIsResting);
        petSoundInstance.start();
    }

    void StopPetSound()
    {
        if (!petSoundInstance.isValid()) { return; }

        // Stops at once without a fade and clears the handle, so a later start creates a fresh
        // instance.
        petSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        WobblySoundRoomManager.ReleaseInstance(soundRoom, petSoundInstance);
        petSoundInstance.clearHandle();
    }

    public void SetPetSoundPaused(bool bPaused)
    {
        if (petSoundInstance.isValid())
        {
            petSoundInstance.setPaused(bPaused);
        }
    }

    public void PetSoundOneShot()
    {
        if (!bUsePetSoundOneshot) { return; }

        StartPetSound();

        // In one-shot mode the started instance is released and its handle cleared, so it plays
        // through once and the next call starts another; if an instance was already valid, that
        // instance is the one released.
        WobblySoundRoomManager.ReleaseInstance(soundRoom, petSoundInstance);
        petSoundInstance.clearHandle();
    }

    public void EnterMovementSound()
    {
        // Movement sounds are limited to one per 0.1 s, and any exception from playing them is
        // swallowed.
        if (Time.time - time >= 0.1f)
        {
            time = Time.time;
            try
            {
                if (!string.IsNullOrEmpty(petMovement))
                    WobblySoundRoomManager.PlayOneShotAttached(soundRoom, petMovement, gameObject);
            }
            catch
            {
                //noop
            }
        }
    }

    public void SetIsIdling(bool bIsIdling)
    {
        this.bIsIdling = bIsIdling;
        if (petSoundInstance.isValid())
        {
            // The bool is passed as 0 or 1 to the float parameter.
            petSoundInstance.setParameterByID(petSound_IsIdle_id, Convert.ToInt32(bIsIdling));
        }
    }

    public void SetIsResting(bool bIsResting)
    {
        this.bIsResting = bIsResting;
        if (petSoundInstance.isValid())
        {
            petSoundInstance.setParameterByID(petSound_IsResting_id, Convert.ToInt32(bIsResting));
        }
    }

    public void TriggerFlourish()
    {
        if (petFlourish != null && petFlourish.Length > 0)
        {
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, petFlourish, gameObject);
        }
    }

    /// <summary>
    /// Applied only while an instance exists; unlike idle and resting, speed is not stored for
    /// replay on start.
    /// </summary>
    public void SetSpeed(float speed)
    {
        if (petSoundInstance.isValid())
        {
            petSoundInstance.setParameterByID(petSound_Speed_id, speed);
        }
    }
}
