/*
 * Defines the space hopper input and the component that fills it. Start takes the vehicle as a
 * PlayerSpaceHopper. HandleInput then reads acceleration and steering from the local driver and
 * the camera yaw from the hopper's camera focus, and uses the "Handbrake" button as the jump flag
 * before enqueuing.
 */
using UnityEngine;
using HawkNetworking;
using Rewired;

public struct SpaceHopperInput : IInput
{
    public float horizontal;
    public float vertical;
    public float cameraY;
    public bool bJump;

    /// <summary>
    /// Zeroes the two axes only; cameraY and bJump keep their values.
    /// </summary>
    public void ResetInput()
    {
        horizontal = 0.0f;
        vertical = 0.0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        horizontal = reader.ReadCompressedSingleInput();
        vertical = reader.ReadCompressedSingleInput();
        cameraY = reader.ReadCompressedAngle();
        bJump = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(horizontal);
        writer.WriteCompressedInput(vertical);
        writer.WriteCompressedAngle(cameraY);
        writer.Write(bJump);
    }
}

public class PlayerSpaceHopperInput : PlayerVehicleInput<SpaceHopperInput>
{
    private PlayerSpaceHopper spaceHopper;

    protected override void Start()
    {
        base.Start();

        // The cast gives null when playerVehicle is not a PlayerSpaceHopper.
        spaceHopper = playerVehicle as PlayerSpaceHopper;
    }

    protected override void HandleInput()
    {
        // Returns at once when there is no driver; the check below repeats the lookup and adds the
        // local test.
        if (!GetDriverController())
            return;

        PlayerController playerController = GetDriverController();
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                Rewired.Player playerRewired = inputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    CameraFocusVehicle cameraVehicle = spaceHopper.GetCameraFocus();
                    // No input is enqueued while the hopper has no camera focus.
                    if(cameraVehicle)
                    {
                        float accelerate = playerRewired.GetAxis("Acceleration_Alt");
                        float horizontal = playerRewired.GetAxis("SteerAxis");

                        SpaceHopperInput input = new SpaceHopperInput();
                        input.vertical = accelerate;
                        input.horizontal = horizontal;
                        input.cameraY = cameraVehicle.GetRotationEulers().y;
                        // The jump flag is bound to the "Handbrake" action, not "Jump".
                        input.bJump = playerRewired.GetButton("Handbrake");

                        EnqueueInput(input, false);
                    }
                }
            }
        }
    }
}
