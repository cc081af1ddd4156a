/*
 * Defines the hoverboard input and the component that fills it. Start caches the child
 * CameraFocusVehicle and resolves the Rewired action IDs once for all instances. HandleInput then
 * packs steering and acceleration into a Vector2, adds the jump button and camera yaw, and
 * enqueues the input for the local driver.
 */
using UnityEngine;
using HawkNetworking;
using Rewired;

public struct HoverboardInput : IInput
{
    /// <summary>
    /// x holds steering and y holds acceleration, matching how HandleInput fills it.
    /// </summary>
    public Vector2 movement;
    public float cameraYAngle;
    public bool bJump;

    /// <summary>
    /// Zeroes movement and jump but keeps cameraYAngle.
    /// </summary>
    public void ResetInput()
    {
        movement = Vector2.zero;
        bJump = false;
    }

    public void Deserialize(HawkNetReader reader)
    {
        movement.x = reader.ReadCompressedSingleInput();
        movement.y = reader.ReadCompressedSingleInput();
        cameraYAngle = reader.ReadCompressedAngle();
        bJump = reader.ReadBoolean();
    }

    /// <summary>
    /// Each movement component is written as its own compressed value, x before y, matching
    /// Deserialize.
    /// </summary>
    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(movement.x);
        writer.WriteCompressedInput(movement.y);
        writer.WriteCompressedAngle(cameraYAngle);
        writer.Write(bJump);
    }
}

public class PlayerHoverboardInput : PlayerVehicleInput<HoverboardInput>
{
    static int Rewired_Acceleration_ID;
    static int Rewired_SteerAxis_ID;
    static int Rewired_Jump_ID;
    static bool Rewired_Setup;

    private CameraFocusVehicle cameraFocus;

    protected override void Start()
    {
        base.Start();

        // Searched in children, so the camera focus may sit on a child object; it can also be
        // null.
        cameraFocus = GetComponentInChildren<CameraFocusVehicle>();

        if (!Rewired_Setup)
        {
            Rewired_Setup = true;
            Rewired_Acceleration_ID = ReInput.mapping.GetActionId("Acceleration_Alt");
            Rewired_SteerAxis_ID = ReInput.mapping.GetActionId("SteerAxis");
            Rewired_Jump_ID = ReInput.mapping.GetActionId("Jump");
        }
    }

    protected override void HandleInput()
    {
        PlayerController playerController = GetDriverController();
        if (playerController != null && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager != null)
            {
                Player playerRewired = inputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    HoverboardInput input = new HoverboardInput();
                    input.movement.x = playerRewired.GetAxis(Rewired_SteerAxis_ID);
                    input.movement.y = playerRewired.GetAxis(Rewired_Acceleration_ID);

                    input.bJump = playerRewired.GetButton(Rewired_Jump_ID);

                    if (cameraFocus)
                        input.cameraYAngle = cameraFocus.GetRotationEulers().y;

                    EnqueueInput(input, false);
                }
            }
        }
    }
}
