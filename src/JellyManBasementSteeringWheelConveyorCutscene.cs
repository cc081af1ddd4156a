/*
 * Moves an object along a conveyor from a start transform to an end transform while the belt runs
 * and a sound plays. StartCutscene places the object at the start pose and shows it, Cutscene
 * moves it, and EndCutscene hides it. Cutscene derives the travel time from the distance and the
 * belt's speed. The FMOD event instance is created when a move begins and released when the move
 * ends or the component is destroyed.
 */
using FMODUnity;
using System.Collections;
using UnityEngine;

public class JellyManBasementSteeringWheelConveyorCutscene : MonoBehaviour
{
    [SerializeField]
    private GameObject steeringWheelGameObject = null;
    [SerializeField]
    private ConveyorBeltPlatform conveyorBelt = null;
    [SerializeField]
    private Transform startTransform = null;
    [SerializeField]
    private Transform endTransform = null;
    [SerializeField, EventRef]
    private string cutsceneSound = "event:/Objects/JellyManMission/Objects_2D_JellyMission_ConveyerBelt_SteeringWheel";

    /// <summary>
    /// A default-constructed instance holds no handle, so isValid is false until CreateInstance
    /// assigns one.
    /// </summary>
    private FMOD.Studio.EventInstance cutsceneSoundInstance = new ();

    private void OnDestroy()
    {
        if (cutsceneSoundInstance.isValid())
        {
            // On destroy the sound stops immediately rather than fading out.
            cutsceneSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            cutsceneSoundInstance.release();
        }
    }

    public void StartCutscene()
    {
        if (steeringWheelGameObject && startTransform)
        {
            steeringWheelGameObject.transform.SetPositionAndRotation(startTransform.position, startTransform.rotation);
            steeringWheelGameObject.SetActive(true);
        }
    }

    public IEnumerator Cutscene()
    {
        // With either transform missing, the coroutine ends without sound, belt or movement.
        if (!startTransform || !endTransform)
            yield break;

        if (conveyorBelt)
        {
            if (!cutsceneSoundInstance.isValid())
            {
                cutsceneSoundInstance = RuntimeManager.CreateInstance(cutsceneSound);
                cutsceneSoundInstance.start();
            }

            conveyorBelt.SetIsOn_Internal(true);
            float distance = Vector3.Distance(startTransform.position, endTransform.position);
            float fSpeed = conveyorBelt.GetSpeed();
            // Travel time is distance over belt speed: a 6-unit path at speed 2 takes 3 seconds.
            float duration = distance / fSpeed;

            float fTime = Time.time;
            float fLerp = 0.0f;

            // fLerp is computed after each yield, so movement starts on the next frame. The loop
            // ends once fLerp passes 1, and Vector3.Lerp clamps t, so the last frame sets the end
            // position. With a 3-second duration, 1.5 s in gives fLerp 0.5, halfway.
            while (fLerp <= 1.0f)
            {
                yield return null;

                fLerp = (Time.time - fTime) / duration;

                if (steeringWheelGameObject)
                {
                    // Only position is lerped; the rotation set by StartCutscene is kept.
                    steeringWheelGameObject.transform.position = Vector3.Lerp(startTransform.position, endTransform.position, fLerp);
                }
            }
        }
        
        if (conveyorBelt)
        {
            conveyorBelt.SetIsOn_Internal(false);

            if (cutsceneSoundInstance.isValid())
            {
                cutsceneSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                cutsceneSoundInstance.release();
                // Clearing the handle makes isValid false, so the next Cutscene creates a fresh
                // instance and OnDestroy skips the release.
                cutsceneSoundInstance.clearHandle();
            }
        }
    }

    public void EndCutscene()
    {
        if (steeringWheelGameObject)
        {
            steeringWheelGameObject.SetActive(false);
        }
    }
}
