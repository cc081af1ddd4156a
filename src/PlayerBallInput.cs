/*
 * Defines the networked input for a rolling ball vehicle and the component that fills it from the
 * local driver's controls. PlayerBallInput reads Rewired axes and the jump button each time
 * HandleInput runs, adds the yaw of the vehicle camera, and hands the struct to EnqueueInput.
 * BallInput is written and read field by field, so Serialize and Deserialize must keep the same
 * order.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public struct BallInput : IInput
{
    public float horizontal;
    public float vertical;
    public float yCamera;
    public bool bJump;

    /// <summary>
    /// Reads fields in the exact order Serialize writes them: horizontal, vertical, camera yaw,
    /// jump.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        horizontal = reader.ReadCompressedSingleInput();
        vertical = reader.ReadCompressedSingleInput();
        yCamera = reader.ReadCompressedAngle();
        bJump = reader.ReadBoolean();
    }

    /// <summary>
    /// Clears the movement axes and jump but keeps yCamera, so a reset input still carries the last
    /// camera yaw.
    /// </summary>
    public void ResetInput()
    {
        horizontal = 0.0f;
        vertical = 0.0f;
        bJump = false;
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(horizontal);
        writer.WriteCompressedInput(vertical);
        writer.WriteCompressedAngle(yCamera);
        writer.Write(bJump);
    }
}

public class PlayerBallInput : PlayerVehicleInput<BallInput>
{
    /// <summary>
    /// Action IDs are static, so the name lookups run once for all ball instances, guarded by
    /// Rewired_Setup.
    /// </summary>
    static int Rewired_Acceleration_ID;
    static int Rewired_SteerAxis_ID;
    static int Rewired_Jump_ID;
    static bool Rewired_Setup;

    private CameraFocusVehicle cameraFocus;

    protected override void Start()
    {
        base.Start();

        cameraFocus = GetComponentInChildren<CameraFocusVehicle>();

        if(!Rewired_Setup)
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
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                Player playerRewired = playerControllerInputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    float accelerate = playerRewired.GetAxis(Rewired_Acceleration_ID);
                    float horizontal = playerRewired.GetAxis(Rewired_SteerAxis_ID);

                    BallInput ballinput = new BallInput();
                    ballinput.horizontal = horizontal;
                    // The "Acceleration_Alt" axis drives forward motion, stored as vertical.
                    ballinput.vertical = accelerate;
                    ballinput.yCamera = cameraFocus.GetRotationEulers().y;
                    ballinput.bJump = playerRewired.GetButton(Rewired_Jump_ID);

                    EnqueueInput(ballinput, false);
                }
            }
        }
    }
}
