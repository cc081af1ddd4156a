/*
 * Plays the fishing rod's sounds through FMOD: short one-shots for discrete events and four
 * long-lived instances (reeling, pulling back, rod creak, fish movement) that start and stop as
 * rod state changes. The rod's owner calls SoundUpdate with a state packet, which switches the
 * reeling, pulling-back and creak loops on or off. Every instance attached to the rod gets an
 * IsYourFishingRod parameter: 1 when the current driver is the local player, 0 otherwise. A
 * persistent instance counts as playing while its handle is valid, and it is cleared after release
 * so the next start check sees it as stopped.
 */
using System;
using FMODUnity;
using FMOD.Studio;
using UnityEngine;

[DisallowMultipleComponent]
public class FishingRodSound : MonoBehaviour
{
    [SerializeField, EventRef] private string castLineSound = "event:/Objects/FishingJob/Objects_Fishing_CastLine";
    [SerializeField, EventRef] private string returnLineSound = "event:/Objects/FishingJob/Objects_Fishing_ReturnLine";
    [SerializeField, EventRef] private string reelingCorrectSound = "event:/Objects/FishingJob/Objects_Fishing_Reeling_CorrectTime_Loop";
    [SerializeField, EventRef] private string reelingWrongSound = "event:/Objects/FishingJob/Objects_Fishing_Reeling_WrongTime_Loop";
    [SerializeField, EventRef] private string pullingRodBackSound = "event:/Objects/FishingJob/Objects_Fishing_PullingRodBack";
    [SerializeField, EventRef] private string enterFishingRodSound = "event:/Objects/FishingJob/Objects_Fishing_EnterFishingRod";
    [SerializeField, EventRef] private string exitFishingRodSound = "event:/Objects/FishingJob/Objects_Fishing_ExitFishingRod";
    [SerializeField, EventRef] private string fishBitesSound = "event:/Objects/FishingJob/Objects_Fishing_FishBites";
    [SerializeField, EventRef] private string successfullyPullingRodSound = "event:/Objects/FishingJob/Objects_Fishing_RodCreak_Loop";
    [SerializeField, EventRef] private string startCatchSound = "event:/Objects/FishingJob/Objects_Fishing_StartCatch";
    [SerializeField, EventRef] private string missFishSound = "event:/Objects/FishingJob/Objects_Fishing_MissFish";
    /// <summary>
    /// Last packet passed to SoundUpdate; UpdateReelingSound reads it instead of taking a
    /// parameter.
    /// </summary>
    private FishingRodDriverUpdatePacket updatePacket;

    private EventInstance reelingInstance;
    /// <summary>
    /// Which reeling variant reelingInstance currently plays, true for the wrong-timing loop; a
    /// change to it forces the loop to be swapped.
    /// </summary>
    private bool bIsReelingWrong;
    private EventInstance pullingRodBackInstance;
    private EventInstance fishMovementInstance;
    private EventInstance successfullyPullingRodInstance;
    private ActionEnterExitInteract actionInteract;
    
    private void OnDestroy()
    {
        CleanUp(FMOD.Studio.STOP_MODE.IMMEDIATE);
    }

    /// <summary>
    /// Meant to be called repeatedly: each call starts or stops the loops to match the packet, and
    /// a loop that is already in the wanted state is left untouched.
    /// </summary>
    public void SoundUpdate(ActionEnterExitInteract actionInteract, FishingRodDriverUpdatePacket updatePacket)
    {
        this.actionInteract = actionInteract;
        this.updatePacket = updatePacket;

        UpdateReelingSound();
        // The pull-back sound plays while the packet's preparing value is above 0.01, so tiny
        // values near zero count as not preparing.
        SetPlayingPullingRodBack(updatePacket.preparingValue > 0.01f);
        SetPlayingSuccessfullyPullingRod(updatePacket.bSuccessingPullingRod);
    }

    /// <summary>
    /// Keeps exactly one reeling loop while reeling in. For example, if the fish starts pulling
    /// mid-reel, the correct-time loop is cued out and released, and the wrong-time loop takes its
    /// place on the same frame.
    /// </summary>
    private void UpdateReelingSound()
    {
        if (updatePacket.bIsReelingIn)
        {
            // A new instance is made when the variant flips or when none is playing, as on the
            // first reeling frame.
            if (updatePacket.bFishPulling != bIsReelingWrong || 
                !reelingInstance.isValid())
            {
                if (reelingInstance.isValid())
                {
                    // triggerCue lets the loop play past its cue point instead of cutting it;
                    // release then frees it once it finishes, and clearing the handle makes
                    // isValid false.
                    reelingInstance.triggerCue();
                    reelingInstance.release();
                    reelingInstance.clearHandle();
                }
                
                // The flag is updated even if the chosen event path is empty, so an empty path
                // leaves no loop playing until the variant flips again.
                bIsReelingWrong = updatePacket.bFishPulling;
                string sound = bIsReelingWrong ? reelingWrongSound : reelingCorrectSound;
                if (string.IsNullOrEmpty(sound) == false)
                {
                    reelingInstance = FMODUnity.RuntimeManager.CreateInstance(sound);
                    RuntimeManager.AttachInstanceToGameObject(reelingInstance, transform);
                    SetIsYourFishingRod_ToInstanceParameter(reelingInstance);
                    reelingInstance.start();
                }
            }
        }
        else
        {
            if (reelingInstance.isValid())
            {
                reelingInstance.triggerCue();
                reelingInstance.release();
                reelingInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// The driver must exist and be local for 1; with no interact or no driver, the parameter is 0.
    /// </summary>
    private void SetIsYourFishingRod_ToInstanceParameter(EventInstance instance)
    {
        if (actionInteract && actionInteract.GetDriverController() && actionInteract.GetDriverController().IsLocal())
        {
            instance.setParameterByName("IsYourFishingRod", 1.0f);
        }
        else
        {
            instance.setParameterByName("IsYourFishingRod", 0.0f);
        }
    }
    
    /// <summary>
    /// Stops and frees every persistent instance with the given mode, so none keep playing after
    /// the rod goes away. One-shots are not tracked and are left alone.
    /// </summary>
    public void CleanUp(FMOD.Studio.STOP_MODE mode)
    {
        if (reelingInstance.isValid())
        {
            reelingInstance.stop(mode);
            reelingInstance.release();
            reelingInstance.clearHandle();
        }

        if (pullingRodBackInstance.isValid())
        {
            pullingRodBackInstance.stop(mode);
            pullingRodBackInstance.release();
            pullingRodBackInstance.clearHandle();
        }

        if (fishMovementInstance.isValid())
        {
            fishMovementInstance.stop(mode);
            fishMovementInstance.release();
            fishMovementInstance.clearHandle();
        }
        
        if (successfullyPullingRodInstance.isValid())
        {
            successfullyPullingRodInstance.stop(mode);
            successfullyPullingRodInstance.release();
            successfullyPullingRodInstance.clearHandle();
        }
    }
    
    /// <summary>
    /// The one-shot is released right after start; FMOD frees it when playback ends, so no handle
    /// is kept.
    /// </summary>
    public void PlayCastingSound()
    {
        if (string.IsNullOrEmpty(castLineSound) == false)
        {
            EventInstance instance = RuntimeManager.CreateInstance(castLineSound);
            RuntimeManager.AttachInstanceToGameObject(instance, gameObject.transform);
            SetIsYourFishingRod_ToInstanceParameter(instance);
            instance.start();
            instance.release();
        }
    }

    public void PlayReturnSound()
    {
        if (string.IsNullOrEmpty(returnLineSound) == false)
        {
            EventInstance instance = RuntimeManager.CreateInstance(returnLineSound);
            RuntimeManager.AttachInstanceToGameObject(instance, gameObject.transform);
            SetIsYourFishingRod_ToInstanceParameter(instance);
            instance.start();
            instance.release();
        }
    }

    /// <summary>
    /// Starts the loop only if none is valid, so repeated true calls each frame keep one instance;
    /// false fades it out.
    /// </summary>
    private void SetPlayingPullingRodBack(bool bPlaying)
    {
        if (bPlaying)
        {
            if (string.IsNullOrEmpty(pullingRodBackSound) == false && 
                pullingRodBackInstance.isValid() == false)
            {
                pullingRodBackInstance = RuntimeManager.CreateInstance(pullingRodBackSound);
                RuntimeManager.AttachInstanceToGameObject(pullingRodBackInstance, transform);
                SetIsYourFishingRod_ToInstanceParameter(pullingRodBackInstance);
                pullingRodBackInstance.start();
            }
        }
        else if (pullingRodBackInstance.isValid())
        {
            pullingRodBackInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            pullingRodBackInstance.release();
            pullingRodBackInstance.clearHandle();
        }
    }

    /// <summary>
    /// Same start-once, fade-out-on-false pattern as the pull-back loop, driven by the packet's
    /// successful-pulling flag.
    /// </summary>
    public void SetPlayingSuccessfullyPullingRod(bool bPlaying)
    {
        if (bPlaying)
        {
            if (successfullyPullingRodInstance.isValid() == false && string.IsNullOrEmpty(successfullyPullingRodSound) == false)
            {
                successfullyPullingRodInstance = RuntimeManager.CreateInstance(successfullyPullingRodSound);
                RuntimeManager.AttachInstanceToGameObject(successfullyPullingRodInstance, transform);
                SetIsYourFishingRod_ToInstanceParameter(successfullyPullingRodInstance);
                successfullyPullingRodInstance.start();
            }
        }
        else if (successfullyPullingRodInstance.isValid())
        {
            successfullyPullingRodInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            successfullyPullingRodInstance.release();
            successfullyPullingRodInstance.clearHandle();
        }
    }

    public void PlayEnterRodSound()
    {
        if (string.IsNullOrEmpty(enterFishingRodSound) == false)
        {
            RuntimeManager.PlayOneShotAttached(enterFishingRodSound, gameObject);
        }
    }

    public void PlayExitRodSound()
    {
        if (string.IsNullOrEmpty(exitFishingRodSound) == false)
        {
            RuntimeManager.PlayOneShotAttached(exitFishingRodSound, gameObject);
        }
    }

    public void PlayFishBitingSound(Vector3 fishPoint)
    {
        if (string.IsNullOrEmpty(fishBitesSound) == false)
        {
            RuntimeManager.PlayOneShot(fishBitesSound, fishPoint);
        }
    }

    public void PlayStartCatchSound(Vector3 fishPoint)
    {
        if (string.IsNullOrEmpty(startCatchSound) == false)
        {
            RuntimeManager.PlayOneShot(startCatchSound, fishPoint);
        }
    }

    public void PlayMissFishSound(Vector3 fishPoint)
    {
        if (string.IsNullOrEmpty(missFishSound) == false)
        {
            RuntimeManager.PlayOneShot(missFishSound, fishPoint);
        }
    }

    /// <summary>
    /// Only one movement instance exists at a time: a call while one is valid is ignored, even with
    /// a different event path.
    /// </summary>
    public void PlayFishMovementSound(string movementSound, Vector3 position)
    {
        if (string.IsNullOrEmpty(movementSound) == false && fishMovementInstance.isValid() == false)
        {
            fishMovementInstance = RuntimeManager.CreateInstance(movementSound);
            // The instance is placed by 3D attributes rather than attached to the rod, so it stays
            // at the fish's point until SetFishMovementPosition moves it.
            fishMovementInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            fishMovementInstance.start();
        }
    }

    public void StopFishMovementSound()
    {
        if (fishMovementInstance.isValid())
        {
            fishMovementInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            fishMovementInstance.release();
            fishMovementInstance.clearHandle();
        }
    }
    
    /// <summary>
    /// Does nothing when no movement sound is playing.
    /// </summary>
    public void SetFishMovementPosition(Vector3 position, bool bIsMoving)
    {
        if (fishMovementInstance.isValid())
        {
            fishMovementInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
            // FishSpeed is 1 while the fish moves and 0 when still, from converting the bool.
            fishMovementInstance.setParameterByName("FishSpeed", Convert.ToSingle(bIsMoving));
        }
    }
}
