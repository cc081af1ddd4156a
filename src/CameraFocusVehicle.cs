using UnityEngine;

/// <summary>
/// The camera of a vehicle: it orbits the vehicle with the look input and keeps out of walls. The
/// vehicle's input steers relative to its rotation.
/// </summary>
public class CameraFocusVehicle : CameraFocus
{
    [Tooltip("What the camera orbits; this transform if not set")]
    [SerializeField]
    private Transform target;

    [SerializeField]
    private float distance = 8.0f;

    [SerializeField]
    private Vector3 targetOffset = new Vector3(0.0f, 1.5f, 0.0f);

    [SerializeField]
    private float minPitch = -30.0f;

    [SerializeField]
    private float maxPitch = 70.0f;

    [SerializeField]
    private float startPitch = 15.0f;

    /// <summary>
    /// Pitch in x and yaw in y, in degrees.
    /// </summary>
    private Vector3 rotationEulers;

    public override void OnFocus(GameplayCamera gameplayCamera)
    {
        base.OnFocus(gameplayCamera);

        // Starts behind the vehicle, facing the way it faces.
        rotationEulers = new Vector3(startPitch, GetTarget().eulerAngles.y, 0.0f);
    }

    public override void UpdateCamera(GameplayCamera camera)
    {
        rotationEulers.y = Mathf.Repeat(rotationEulers.y + camera.GetAxisDeltaX() * RotationSpeed, 360.0f);
        rotationEulers.x = Mathf.Clamp(rotationEulers.x - camera.GetAxisDeltaY() * RotationSpeed, minPitch, maxPitch);

        Quaternion rotation = Quaternion.Euler(rotationEulers.x, rotationEulers.y, 0.0f);
        Vector3 targetPosition = GetTarget().position + targetOffset;
        Vector3 targetCamPosition = targetPosition - rotation * Vector3.forward * distance;

        // The vehicle's own colliders share this object's layer and must not pull the camera in.
        HandleCollision(camera, targetPosition, out float _, ref targetCamPosition, true);

        camera.transform.SetPositionAndRotation(targetCamPosition, rotation);
    }

    public Vector3 GetRotationEulers()
    {
        return rotationEulers;
    }

    private Transform GetTarget()
    {
        return target ? target : transform;
    }
}
