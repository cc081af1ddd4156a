/*
 * Serializable record holding an axle's left and right wheel colliders and four boolean flags.
 */
using UnityEngine;

[System.Serializable]
public class AxleInfo
{
    public WheelCollider leftWheel;
    public WheelCollider rightWheel;
    public bool bMotor;
    public bool bSteering;
    public bool bInvertSteering;
    public bool bHandbrake;
}
