/*
 * Defines the networked helicopter input and the component that samples it. PlayerHelicopterInput
 * reads throttle, height and side axes from the local driver's Rewired player, takes pitch and yaw
 * from the CameraFocusVehicle on the same GameObject, and then enqueues the result.
 * HelicopterInput sends three compressed axes and two compressed angles in a fixed order that
 * Serialize and Deserialize share.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public struct HelicopterInput : IInput
{
    public float acceleration;
    public float xRotationAngle;
    public float yRotationAngle;
    public float sideInput;
    public float heightInput;

    /// <summary>
    /// Only the three axes are zeroed; both rotation angles keep their last values.
    /// </summary>
    public void ResetInput()
    {
        acceleration = 0.0f;
        sideInput = 0.0f;
        heightInput = 0.0f;
    }
    
	public void Deserialize(HawkNetReader reader)
    {
        acceleration = reader.ReadCompressedSingleInput();
        xRotationAngle = reader.ReadCompressedAngle();
        yRotationAngle = reader.ReadCompressedAngle();
        sideInput = reader.ReadCompressedSingleInput();
        heightInput = reader.ReadCompressedSingleInput();
	}

	public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedAngle(xRotationAngle);
        writer.WriteCompressedAngle(yRotationAngle);
        writer.WriteCompressedInput(sideInput);
        writer.WriteCompressedInput(heightInput);
    }
}

[DisallowMultipleComponent]
public class PlayerHelicopterInput : PlayerVehicleInput<HelicopterInput>
{
	private CameraFocusVehicle cameraFocus;

    protected override void Start()
    {
        base.Start();
        // Found with GetComponent, not in children, so the camera focus must sit on this
        // GameObject.
        cameraFocus = GetComponent<CameraFocusVehicle>();
    }

    protected override void HandleInput()
    {
        // No input is built while actionEnterExitInteract tests false.
        if (!actionEnterExitInteract)
            return;

        PlayerController playerController = GetDriverController();
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();

            PlayerCharacter characterAtHelm = playerController.GetPlayerCharacter();
            // A gameplay camera is required here even though the angles below come from
            // cameraFocus, not from that camera.
            if (characterAtHelm && inputManager && characterAtHelm.GetGameplayCamera())
            {
                Player playerRewired = inputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    HelicopterInput input = new HelicopterInput();
                    input.acceleration = playerRewired.GetAxis("Acceleration_Alt");
                    input.heightInput = playerRewired.GetAxis("VehicleHeight");
                    input.sideInput = playerRewired.GetAxis("SteerAxis");
                    input.xRotationAngle = cameraFocus.GetRotationEulers().x;
                    input.yRotationAngle = cameraFocus.GetRotationEulers().y;

                    EnqueueInput(input, false);
                }
            }
        }
    }
}
