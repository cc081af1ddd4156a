/*
 * Builds a BumperBoatInput from the local driver's acceleration and steer axes plus the yaw of the
 * vehicle camera, and enqueues it.
 */
using UnityEngine;

public class PlayerBumperBoatInput : PlayerVehicleInput<BumperBoatInput>
{
    protected override void HandleInput()
    {
        PlayerController playerController = GetDriverController();
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();

            if (inputManager)
            {
                Rewired.Player playerRewired = inputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    // When the camera focus is missing or is not a CameraFocusVehicle, nothing is
                    // enqueued for that call, not even an input without a camera angle.
                    CameraFocusVehicle cameraVehicle = GetCameraFocus() as CameraFocusVehicle;
                    if(cameraVehicle)
                    {
                        BumperBoatInput input = new BumperBoatInput();
                        input.acceleration = playerRewired.GetAxis("Acceleration_Alt");
                        input.horizontal = playerRewired.GetAxis("SteerAxis");
                        input.cameraY = cameraVehicle.GetRotationEulers().y;

                        EnqueueInput(input, false);
                    }
                }
            }
        }
    }
}
