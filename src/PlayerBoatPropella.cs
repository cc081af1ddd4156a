/*
 * Serializable transform rotated about the configured axis, defaulting to forward.
 */
using System;
using UnityEngine;

[Serializable]
public class PlayerBoatPropella
{
    [Tooltip("This one will be rotated")]
    public Transform propellaTransform;

    public Vector3 propRotationAxis = Vector3.forward;
}
