/*
 * Watches a hinged wheel's rigidbody each physics step. When it turns, a spin sound attached to it
 * starts, and listeners such as PuzzleWheel are told that its rotation changed.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using UnityEngine;

[RequireComponent(typeof(HingeJoint))]
public class PuzzleWheelRotator : StaticObject
{
    [SerializeField]
    [EventRef]
    private string playOnMove = "event:/Objects/Temple/Objects_WheelPuzzleRotator_Spin";

    public Action onUpdatedRotation;

    Rigidbody rigidbody;
    Quaternion previousRotation;

    EventInstance moveInstance;

    float time;

    protected override void Awake()
    {
        base.Awake();

        rigidbody = GetComponent<Rigidbody>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (moveInstance.isValid())
        {
            moveInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            moveInstance.release();
        }
    }

    private void FixedUpdate()
    {
        if (rigidbody == null)
        {
            return;
        }

        // Only turns beyond 0.1 degrees since the last recorded rotation count, and the record
        // moves only then, so slow creeping builds up until it crosses the threshold.
        if (Quaternion.Angle(previousRotation, rigidbody.rotation) > 0.1f)
        {
            previousRotation = rigidbody.rotation;
            if (moveInstance.isValid() == false)
            {
                moveInstance = RuntimeManager.CreateInstance(playOnMove);
                RuntimeManager.AttachInstanceToGameObject(moveInstance, transform, rigidbody);
                moveInstance.start();
                time = Time.time;
            }

            if (onUpdatedRotation != null)
            {
                onUpdatedRotation();
            }
        }
        else if(moveInstance.isValid())
        {
            // The time is set only when the sound starts, so a still wheel stops the sound once
            // 0.5 seconds have passed since the start, not since the last movement.
            if(Time.time - time >= 0.5f)
            {
                moveInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                moveInstance.release();
                // Clearing the handle makes isValid false, so the next turn creates a fresh
                // instance.
                moveInstance.clearHandle();
            }
        }
    }

    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }
}
