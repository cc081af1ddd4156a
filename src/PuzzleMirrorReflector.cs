/*
 * Plays the sound for a mirror in the beam: when PuzzleBeam turns reflection on, it starts a
 * looping emitter sound at the mirror's position and a one-shot start sound. When reflection turns
 * off, it fades out and releases the loop. It acts only in play mode and only when the state
 * changes.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleMirrorReflector : MonoBehaviour
{
    [SerializeField]
    private string reflectSound = "event:/Objects/Temple/Objects_LightPuzzle_Emitter";

    [SerializeField]
    private string oneShotSound = "event:/Objects/Temple/Objects_LightPuzzle_LightStart";

    private bool bIsReflecting;

    private FMOD.Studio.EventInstance eventInstance;

    private void OnDestroy()
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    public void Reflect(bool bIsReflecting)
    {
        // PuzzleBeam runs with ExecuteAlways, so this guard keeps sounds from being created in
        // edit mode.
        if (!Application.isPlaying)
        {
            return;
        }

        // Repeated calls with the same state do nothing, so each beam pass does not restart the
        // loop.
        if (this.bIsReflecting == bIsReflecting)
        {
            return;
        }

        this.bIsReflecting = bIsReflecting;

        if (bIsReflecting)
        {
            eventInstance = RuntimeManager.CreateInstance(reflectSound);
            if (eventInstance.isValid())
            {
                // The 3D position is set once at start; the instance is not attached, so it stays
                // where the mirror was.
                eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                eventInstance.start();
            }
            RuntimeManager.PlayOneShot(oneShotSound, transform.position);
        }
        else
        {
            if (eventInstance.isValid())
            {
                eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                eventInstance.release();
                // Clearing the handle lets OnDestroy's isValid check skip an instance that was
                // already released.
                eventInstance.clearHandle();
            }
        }
    }
};
