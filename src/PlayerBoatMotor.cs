/*
 * Serializable transform rotated about the configured axis, defaulting to up.
 */
using System;
using UnityEngine;

[Serializable]
public class PlayerBoatMotor
{
    [Tooltip("This one will be rotated")]
    public Transform motorTransform;

    public Vector3 motorRotationAxis = Vector3.up;
}
