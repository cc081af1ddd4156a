/*
 * Each frame a room drives the camera, it puts the camera at a fixed stand point and turns it to
 * face that camera's player; without a player transform it keeps the stand's rotation.
 */
using UnityEngine;

/// <summary>
/// A room whose camera stands at a fixed point and turns to follow the player.
/// </summary>
public class CameraRoomLookAt : CameraRoom
{
    [Tooltip("Where the camera stands; this transform if not set")]
    [SerializeField]
    private Transform cameraTransform;

    public override void UpdateCamera(GameplayCamera gameplayCamera)
    {
        Transform standTransform = cameraTransform ? cameraTransform : transform;
        Quaternion rotation = standTransform.rotation;

        PlayerController playerController = gameplayCamera.GetPlayerController();
        Transform playerTransform = playerController ? playerController.GetPlayerTransform() : null;
        if (playerTransform)
        {
            Vector3 direction = playerTransform.position - standTransform.position;
            // A player exactly on the stand point gives a zero direction, which LookRotation
            // cannot turn toward, so the stand's rotation stays.
            if (direction.sqrMagnitude > 0.0f)
            {
                rotation = Quaternion.LookRotation(direction);
            }
        }

        gameplayCamera.transform.SetPositionAndRotation(standTransform.position, rotation);
    }
}
