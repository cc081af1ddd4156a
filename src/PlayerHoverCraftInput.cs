/*
 * Defines the hovercraft input and the component that fills it from the local driver's controls.
 * Rewired action IDs are resolved lazily, once for all instances, the first time a Rewired player
 * is available. After that, the throttle comes from one of two actions chosen by bUseTriggers,
 * steering comes from "SteerAxis", and yaw comes from the vehicle camera when one exists.
 */
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public struct VehicleHoverCraftInput : IInput
{
    public float acceleration;
	public float horizontal;
    public float yCameraAngle;

    /// <summary>
    /// Leaves yCameraAngle untouched, so only the two axes return to zero.
    /// </summary>
    public void ResetInput()
    {
        acceleration = 0.0f;
        horizontal = 0.0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        acceleration = reader.ReadCompressedSingleInput();
        horizontal = reader.ReadCompressedSingleInput();
        yCameraAngle = reader.ReadCompressedAngle();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(horizontal);
        writer.WriteCompressedAngle(yCameraAngle);
    }
}

public class PlayerHoverCraftInput : PlayerVehicleInput<VehicleHoverCraftInput>
{
    /// <summary>
    /// Shared by every hovercraft; once it is set, later InputSetup calls return at once.
    /// </summary>
    static bool bRewired_Input_Setup;

    static int Rewired_Acceleration_id;
    static int Rewired_Acceleration_Alt_id;
    static int Rewired_SteerAxis_id;

    [Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")]
    [SerializeField]
    private bool bUseTriggers = true;

    private void InputSetup()
    {
        if (bRewired_Input_Setup)
            return;

        bRewired_Input_Setup = true;

        Rewired_Acceleration_id = Rewired.ReInput.mapping.GetActionId("Acceleration");
        Rewired_Acceleration_Alt_id = Rewired.ReInput.mapping.GetActionId("Acceleration_Alt");
        Rewired_SteerAxis_id = Rewired.ReInput.mapping.GetActionId("SteerAxis");
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;
        
        PlayerController playerController = GetDriverController();
        // Casting to object compares references only, so this skips Unity's overloaded null check
        // for destroyed objects.
        if ((object)playerController != null && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if ((object)inputManager != null)
            {
                Rewired.Player playerRewired = inputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    InputSetup();

                    VehicleHoverCraftInput input = new VehicleHoverCraftInput();
                    // With bUseTriggers on, "Acceleration" is read; otherwise "Acceleration_Alt".
                    input.acceleration = bUseTriggers ? playerRewired.GetAxis(Rewired_Acceleration_id) : playerRewired.GetAxis(Rewired_Acceleration_Alt_id);
                    input.horizontal = playerRewired.GetAxis(Rewired_SteerAxis_id);

                    CameraFocusVehicle cameraVehicle = GetCameraFocus() as CameraFocusVehicle;
                    // Without a CameraFocusVehicle the input is still sent, with yCameraAngle left
                    // at 0.
                    if(cameraVehicle)
                    {
                        input.yCameraAngle = cameraVehicle.GetRotationEulers().y;
                    }

                    EnqueueInput(input, false);
                }
            }
        }
    }
}
