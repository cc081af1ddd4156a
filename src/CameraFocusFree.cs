/*
 * Moves a free-flying camera from per-frame input. UpdateCamera reads look deltas and movement
 * axes, moves the camera along its own local axes scaled by frame time, and can pull it back
 * within lockDistance of the player. It then rotates the camera and resolves collisions before
 * writing the final position. The overridden HandleCollision sphere-casts a short way along the
 * movement direction instead of line-casting from a target. SetLockDistanceEnabled and
 * SetLockDistance change the leash used on later frames.
 */
using UnityEngine;

/// <summary>
/// The free camera focus
/// </summary>
public class CameraFocusFree : CameraFocus
{
    [SerializeField]
    private float lockDistance = 10f;
    /// <summary>
    /// Should the camera be kept within the lock distance of the player?
    /// </summary>
    [SerializeField]
    private bool bLockDistanceEnabled = false;

    private const float FC_MovementSpeed = 5f;
    private const float FC_UpMovementSpeed = 5f;
    private const float FC_BoostMultipler = 3f;

    public override void UpdateCamera(GameplayCamera camera)
    {
        // Returns without moving or rotating the camera when there is no player or player
        // transform, because the leash and collision checks measure from it.
        PlayerController player = camera.GetPlayerController();
        if (!player)
        { return; }

        Transform playerTransform = player.GetPlayerTransform();
        if (!playerTransform)
        { return; }

        float speedPan = 5f;
        float speedTilt = 5f;

        // Look deltas become this frame's yaw (x) and pitch (y) in degrees, applied after the new
        // position has been computed.
        float x = camera.GetAxisDeltaX() * speedPan;
        float y = camera.GetAxisDeltaY() * speedTilt;

        const float MouseSensitivity = 50f;
        float forward = camera.GetAxis("FreeCameraForward", MouseSensitivity);
        float sideward = camera.GetAxis("FreeCameraSideward", MouseSensitivity);
        // Up minus down gives one signed vertical axis, so holding both cancels out.
        float up = camera.GetAxis("FreeCameraUp", MouseSensitivity) - camera.GetAxis("FreeCameraDown", MouseSensitivity);

        bool bBoost = camera.GetButton("FreeCameraBoost");
        
        Vector3 camMovementSpeeds = Vector3.zero;

        camMovementSpeeds.x = sideward * FC_MovementSpeed;
        camMovementSpeeds.z = forward * FC_MovementSpeed;
        camMovementSpeeds.y = up * FC_UpMovementSpeed;

        // Boost scales all three axes together; with the constants shown, a speed of 5 becomes 15
        // units per second per unit of axis input.
        if (bBoost)
        { camMovementSpeeds *= FC_BoostMultipler; }

        Vector3 curCamPosition = camera.transform.position;
        Vector3 targetCamPosition = camera.transform.position;

        // The speeds are in camera-local axes, so forward follows where the camera faces, and
        // Time.deltaTime turns them into per-second rates.
        targetCamPosition += camera.transform.TransformVector(camMovementSpeeds) * Time.deltaTime;
        float distance = Vector3.Distance(targetCamPosition, playerTransform.position);

        // Example with lockDistance 10: a target 12 units from the player is pulled back onto the
        // 10-unit sphere in the same direction, while a target 16 units away (over 15) is snapped
        // onto the player instead.
        if (bLockDistanceEnabled && distance > lockDistance)
        {
            // find direction to adjust to
            Vector3 dir = (targetCamPosition - playerTransform.position).normalized;
            targetCamPosition = playerTransform.position + dir * lockDistance;

            // make sure we don't go far out
            if (distance > lockDistance * 1.5f)
            {
                // Both positions are reset so the collision check below also starts from the
                // player.
                targetCamPosition = playerTransform.position;
                curCamPosition = playerTransform.position;
            }
        }

        // Yaw turns about the camera's local up axis and pitch about its local right axis. The
        // Euler angles are then rebuilt with pitch clamped to ±85 degrees and roll zeroed, so
        // accumulated rotation cannot tilt the horizon.
        camera.transform.Rotate(Vector3.up, x);
        camera.transform.Rotate(Vector3.right, -y);

        Vector3 rotation = camera.transform.eulerAngles;
        rotation.x = HawkMathUtils.ClampAngle(rotation.x, -85, 85);
        rotation.z = 0;
        camera.transform.eulerAngles = rotation;

        float camDistance;

        // The second line cast, from the player, runs only when the sphere cast hit and the leash
        // is on, keeping the camera on the player's side of the surface.
        if (HandleCollision(camera, curCamPosition, out camDistance, ref targetCamPosition) && bLockDistanceEnabled)
        {
            // also check from the center
            int layerMask = (int)camera.GetCollisionLayerMask();
            RaycastHit hit;
            if (Physics.Linecast(playerTransform.position, targetCamPosition, out hit, layerMask, QueryTriggerInteraction.Ignore))
            {
                // 0.51 because this is actually the near plane distance, which cuts off objects prematurely, required for point lights
                Vector3 offset = hit.normal * 0.51f;
                targetCamPosition = hit.point + offset;
            }
        }

        camera.transform.position = targetCamPosition;
    }

    /// <summary>
    /// Casts a 0.5-radius sphere 0.5 units from targetPosition toward targetCamPosition. On a hit,
    /// the ref position becomes a point just off the surface and distance is the hit distance;
    /// otherwise distance is 0 and targetCamPosition is left unchanged.
    /// </summary>
    protected override bool HandleCollision(GameplayCamera camera, Vector3 targetPosition, out float distance, ref Vector3 targetCamPosition, bool bIgnoreGameObjectLayer = false)
    {
        int layerMask = (int)camera.GetCollisionLayerMask();
        Vector3 dir = (targetCamPosition - targetPosition).normalized;
        
        // Draws one unit along the cast direction, visible in the editor's Scene view.
        Debug.DrawLine(targetPosition, targetPosition + dir);

        RaycastHit hit;
        if (Physics.SphereCast(targetPosition, 0.5f, dir, out hit, 0.5f, layerMask, QueryTriggerInteraction.Ignore))
        {
            // 0.51 because this is actually the near plane distance, which cuts off objects prematurely, required for point lights
            Vector3 offset = hit.normal * 0.51f;
            Vector3 newCamPosition = hit.point + offset;

            distance = hit.distance;
            targetCamPosition = newCamPosition;

            return true;
        }

        distance = 0.0f;
        return false;
    }

    public void SetLockDistanceEnabled(bool bLockDistanceEnabled)
    {
        this.bLockDistanceEnabled = bLockDistanceEnabled;
    }

    public void SetLockDistance(float lockDistance)
    {
        this.lockDistance = lockDistance;
    }
}
