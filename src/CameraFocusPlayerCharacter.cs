using UnityEngine;

/// <summary>
/// The third-person camera of a player character: it orbits the player's transform with the look
/// input and keeps out of walls. Its rotation is what the character's movement input is relative to.
/// </summary>
public class CameraFocusPlayerCharacter : CameraFocus
{
    [SerializeField]
    private float distance = 5.0f;

    [SerializeField]
    private Vector3 targetOffset = new Vector3(0.0f, 0.5f, 0.0f);

    [SerializeField]
    private float minPitch = -40.0f;

    [SerializeField]
    private float maxPitch = 70.0f;

    [SerializeField]
    private float startPitch = 15.0f;

    /// <summary>
    /// Pitch in x and yaw in y, in degrees.
    /// </summary>
    private Vector3 rotationAxis;

    /// <summary>
    /// False until the first update has taken the yaw from the player, or a rotation was set.
    /// </summary>
    private bool bDoneInitialRotation;

    public override void UpdateCamera(GameplayCamera camera)
    {
        PlayerController player = camera.GetPlayerController();
        if (!player)
        { return; }

        Transform playerTransform = player.GetPlayerTransform();
        if (!playerTransform)
        { return; }

        if (!bDoneInitialRotation)
        {
            // Starts behind the player, facing the way it faces.
            SetRotationAxis(new Vector3(startPitch, playerTransform.eulerAngles.y, 0.0f));
        }

        rotationAxis.y = Mathf.Repeat(rotationAxis.y + camera.GetAxisDeltaX() * RotationSpeed, 360.0f);
        rotationAxis.x = Mathf.Clamp(rotationAxis.x - camera.GetAxisDeltaY() * RotationSpeed, minPitch, maxPitch);

        Quaternion rotation = Quaternion.Euler(rotationAxis.x, rotationAxis.y, 0.0f);
        Vector3 targetPosition = playerTransform.position + targetOffset;
        Vector3 targetCamPosition = targetPosition - rotation * Vector3.forward * distance;

        // The player's own colliders share this object's layer and must not pull the camera in.
        HandleCollision(camera, targetPosition, out float _, ref targetCamPosition, true);

        camera.transform.SetPositionAndRotation(targetCamPosition, rotation);
    }

    public bool HasDoneInitialRotation()
    {
        return bDoneInitialRotation;
    }

    public Vector3 GetRotationAxis()
    {
        return rotationAxis;
    }

    public void SetRotationAxis(Vector3 rotationAxis)
    {
        this.rotationAxis = rotationAxis;
        bDoneInitialRotation = true;
    }
}
