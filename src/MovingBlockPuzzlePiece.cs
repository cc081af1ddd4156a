/*
 * Makes a grabbable block physics-driven only while it is held, and plays a looping drag sound
 * while it moves. Grab and release callbacks switch the rigidbody's kinematic flag, and Lock
 * freezes that flag at its current value. Update samples the position every 0.1s and starts or
 * stops a single FMOD instance, depending on whether the block has moved at least 0.01 units since
 * the last recorded position.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GrabStat))]
public class MovingBlockPuzzlePiece : MonoBehaviour
{
    private const float PositionInterval = .1f;

    [SerializeField, EventRef] private string movingSound = "event:/Objects/Objects_RockDragging";
    private Vector3 previousPosition;
    private float time;

    private EventInstance movingInstance;

    private Rigidbody rigidbody;
    private GrabStat grabStat;

    private bool bLocked = false;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        
        previousPosition = transform.position;

        grabStat = GetComponent<GrabStat>();

        if (grabStat)
        {
            grabStat.onFirstGrab += OnFirstGrab;
            grabStat.onLastRelease += OnLastRelease;
        }
        
        // Starts the block kinematic before anyone grabs it; passing nulls works because
        // OnLastRelease ignores both arguments.
        OnLastRelease(null, null);
    }

    private void OnLastRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        SetIsKinematic(true);
    }

    private void OnFirstGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        SetIsKinematic(false);
    }

    private void OnDestroy()
    {
        StopMovingSound();
    }

    private void Update()
    {
        if (Time.time - time >= PositionInterval)
        {
            time = Time.time;

            Vector3 currentPosition = transform.position;
            
            if (Vector3.Distance(currentPosition, previousPosition) >= .01f)
            {
                // The recorded position only advances when a move is detected, so slow drift adds
                // up. At 0.004 per sample, the first two samples stop the sound, and the third
                // totals 0.012 and starts it.
                previousPosition = currentPosition;
                
                PlayMovingSound();
            }
            else
            {
                StopMovingSound();
            }
        }
    }

    private void PlayMovingSound()
    {
        // Keeps at most one instance alive, so a sound that is already playing is left running.
        if (movingInstance.isValid())
        {
            return;
        }
        
        movingInstance = RuntimeManager.CreateInstance(movingSound);

        if (movingInstance.isValid())
        {
            RuntimeManager.AttachInstanceToGameObject(movingInstance, transform, rigidbody);
            movingInstance.start();
        }
    }

    private void StopMovingSound()
    {
        if (!movingInstance.isValid())
        {
            return;
        }
        
        movingInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        movingInstance.release();
        // Clearing the handle makes isValid false, so the next detected move creates a fresh
        // instance.
        movingInstance.clearHandle();
    }

    public void SetIsKinematic(bool bIsKinematic)
    {
        // While locked, grab and release callbacks no longer change the physics state.
        if (bLocked)
        {
            return;
        }
        
        if (rigidbody)
        {
            rigidbody.isKinematic = bIsKinematic;
        }
    }

    public void Lock()
    {
        bLocked = true;
    }

    public void Unlock()
    {
        bLocked = false;
    }
}
