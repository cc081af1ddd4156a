/*
 * Simulates a hinged vehicle part that swings about one local axis between two angle limits. Each
 * Update adds the caller's push to the velocity, optionally pulls it back toward zero angle with
 * gravity, and turns the part from its starting rotation. A sound plays when the part reaches a
 * limit. Initalize must run before Reset or Update, because both rely on the stored starting
 * rotation.
 */
using System;
using UnityEngine;
using FMODUnity;

[Serializable]
public class VehicleRoadDestructableJointPiece
{
    /// <summary>
    /// Caps the velocity at ±20 and also scales its effect on the angle.
    /// </summary>
    private const float VelocityMax = 20f;

    public Transform transform;
    public MeshRenderer renderer;
    public bool bUseGravity = true;
    public bool bSimulate = true;
    public float minAngle;
    public float maxAngle;
    public Vector3 axis = Vector3.right;
    public bool bInverse;

    [EventRef]
    public string slamSound = "event:/Vehicles/Vehicle_BonnetSlam";

    [NonSerialized]
    private float currentAngle;

    [NonSerialized]
    private float currentVelocity;

    [NonSerialized]
    private float lastSlamTime = 0f;

    [NonSerialized]
    private float previousSlam;

    [NonSerialized]
    private bool bVisible;

    [NonSerialized]
    private Quaternion startRotation;

    public void Initalize()
    {
        startRotation = transform.localRotation;
    }

    public void Reset()
    {
        currentAngle = 0f;
        currentVelocity = 0f;
        transform.localRotation = startRotation;
    }

    public void SetVisible(bool bVisible)
    {
        this.bVisible = bVisible;
        renderer.enabled = bVisible;
    }

    public void Update(float add, float gravity)
    {
        if (!bSimulate)
            return;

        float sign = 0f;

        if (Mathf.Abs(currentAngle) > 0f)
        {
            // The sign stays 0 at exactly zero angle, so gravity only acts once the part has left
            // its rest position.
            sign = Mathf.Sign(currentAngle);
        }

        if (bInverse)
        {
            currentVelocity -= add;
        }
        else
        {
            currentVelocity += add;
        }

        if (bUseGravity)
        {
            // Gravity works against the current angle: at 30° with gravity 1, each update takes 1
            // off the velocity.
            currentVelocity -= sign * gravity;
        }

        currentVelocity = Mathf.Clamp(currentVelocity, -VelocityMax, VelocityMax);

        // Velocity 5 over a 0.02 s frame turns the part 5*0.02*20 = 2°. Hitting a limit clamps the
        // angle but keeps the velocity.
        currentAngle += currentVelocity * Time.deltaTime * VelocityMax;
        currentAngle = Mathf.Clamp(currentAngle, minAngle, maxAngle);

        transform.localRotation = startRotation * Quaternion.AngleAxis(currentAngle, axis);

        if (bVisible)
        {
            // After the part has moved at least 5° away from the last limit hit, that hit is
            // forgotten, so reaching the same limit again plays the sound.
            if(Mathf.Abs(previousSlam - currentAngle) >= 5f)
            {
                previousSlam = float.MaxValue;
            } 

            if (currentAngle == minAngle || currentAngle == maxAngle)
            {
                // It has't hit a min/max position before so play the slam sound
                if (currentAngle != previousSlam)
                {
                    previousSlam = currentAngle;

                    // To prevent spamming too much sounds at once
                    if (Time.time - lastSlamTime >= 0.2f)
                    {
                        lastSlamTime = Time.time;

                        RuntimeManager.PlayOneShotAttached(slamSound, transform.gameObject);
                    }
                }
            }
        }
    }

    public float GetCurrentAngle()
    {
        return currentAngle;
    }
}
