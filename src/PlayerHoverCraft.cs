/*
 * Switches a hovercraft's engine with its driver and animates the propeller and fins in a
 * coroutine. TurnEngineOn sets bEngineOn, starts Motor if it is not already running, enables the
 * vehicle, starts the engine sound and raises onEngineOn. TurnEngineOff does the reverse and
 * raises onEngineOff, but leaves Motor running. Motor reads bEngineOn each frame to spin up or
 * wind down, and clears motorCoroutine once the propeller has stopped, so the next TurnEngineOn
 * starts a new one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerHoverCraft : PlayerVehicle
{
    private const float MaxMotorSpeed = 1200f;
    private const float AccelerationMotorSpeed = 400f;
    private const float FinsRotation = 200f;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    private void TurnEngineOn()
    {
        bEngineOn = true;

        // A coroutine still winding down is reused; bEngineOn being true again makes it spin back
        // up.
        if (motorCoroutine == null)
        {
            motorCoroutine = StartCoroutine(Motor());
        }

        SetVehicleEnabled(true, false);

        PlayerHoverCraftSound sound = GetComponent<PlayerHoverCraftSound>();
        if (sound)
        {
            sound.StartEngineSound();
        }

        onEngineOn?.Invoke();
    }

    private void TurnEngineOff()
    {
        bEngineOn = false;

        SetVehicleEnabled(false, false);

        PlayerHoverCraftSound sound = GetComponent<PlayerHoverCraftSound>();
        if (sound)
        {
            sound.StopEngineSound();
        }

        onEngineOff?.Invoke();
    }

    // Animate blades
    private IEnumerator Motor()
    {
        // Waits one frame before reading the transform and checking the serialized parts.
        yield return null;

        float speed = 0;
        var previousForward = transform.forward;

        if (!properllaTransform || finsTransform == null)
        {
            yield break;
        }

        do
        {
            yield return null;

            if (bEngineOn)
            {
                // Propeller speed in degrees per second ramps by 400 per second, so reaching 1200
                // from rest takes 3 seconds, and so does stopping.
                speed = Mathf.MoveTowards(speed, MaxMotorSpeed, Time.deltaTime * AccelerationMotorSpeed);
            }
            else
            {
                speed = Mathf.MoveTowards(speed, 0, Time.deltaTime * AccelerationMotorSpeed);
            }

            var forward = transform.forward;
            // Yaw change since last frame, smoothed into yAngle; the fins turn opposite to it at
            // up to 200 degrees per second, so they lean against the turn.
            var signedAngle = Vector3.SignedAngle(previousForward, forward, Vector3.up);
            yAngle = Mathf.Lerp(yAngle, signedAngle, Time.deltaTime * 5);
            var fin_target_rotation = Quaternion.AngleAxis(-yAngle, Vector3.up);

            for (int i = 0; i < finsTransform.Length; i++)
            {
                finsTransform[i].localRotation = Quaternion.RotateTowards(finsTransform[i].localRotation, fin_target_rotation, Time.deltaTime * FinsRotation);
            }

            properllaTransform.localRotation *= Quaternion.AngleAxis(speed * Time.deltaTime, Vector3.forward);

            previousForward = forward;
        }
        while (speed > 0);

        motorCoroutine = null;
    }

    public System.Action onEngineOn;
    public System.Action onEngineOff;

    [SerializeField]
    private Transform properllaTransform;
    [SerializeField]
    private Transform[] finsTransform;
    private Coroutine motorCoroutine;
    private float yAngle;
    private bool bEngineOn;
}
