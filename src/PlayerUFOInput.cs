/*
 * Defines the UFO's networked input and fills it from the local driver's height, acceleration and
 * steer axes plus the camera focus's yaw. Rewired action ids are looked up once, in the first
 * Start, and shared by all instances. HandleInput queues nothing unless the network, driver, input
 * manager, gameplay camera, Rewired player and camera focus are all present.
 */
using Rewired;
using UnityEngine;

public struct UFOInput : IInput, HawkNetworking.IHawkMessage
{
    public float heightInput;
    public float yRotationAngle;
    public float acceleration;
    public float side;
    public bool bBeamOn;

    public void ResetInput()
    {
        heightInput = 0f;
        acceleration = 0f;
        side = 0f;
    }

    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        heightInput = reader.ReadCompressedSingleInput();
        // The yaw uses the compressed angle encoding, while the three axes use the compressed
        // input encoding.
        yRotationAngle = reader.ReadCompressedAngle();
        acceleration = reader.ReadCompressedSingleInput();
        side = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        writer.WriteCompressedInput(heightInput);
        writer.WriteCompressedAngle(yRotationAngle);
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(side);
    }
}

public class PlayerUFOInput : PlayerVehicleInput<UFOInput>
{
    private static bool bInitializeInput = false;
    private static int Rewired_Height_ID = -1;
    private static int Rewired_Acceleration_ID = -1;
    private static int Rewired_SteerAxis_ID = -1;

    CameraFocusVehicle cameraFocus;

    protected override void Start()
    {
        base.Start();
        cameraFocus = GetComponent<CameraFocusVehicle>();
        if (!bInitializeInput)
        {
            Rewired_Height_ID = ReInput.mapping.GetActionId("VehicleHeight");
            Rewired_Acceleration_ID = ReInput.mapping.GetActionId("Acceleration_Alt");
            Rewired_SteerAxis_ID = ReInput.mapping.GetActionId("SteerAxis");
            bInitializeInput = true;
        }
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;
        PlayerController driver = GetDriverController();
        if (!driver || !driver.IsLocal())
            return;
        PlayerControllerInputManager playerControllerInputManager = driver.GetPlayerControllerInputManager();
        if (!playerControllerInputManager)
            return;
        if (!driver.GetGameplayCamera())
            return;
        Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
        if (rewiredPlayer == null)
            return;
        if (!cameraFocus)
            return;

        UFOInput inputOut = new UFOInput();
        inputOut.heightInput = rewiredPlayer.GetAxis(Rewired_Height_ID);
        // This is the camera focus's own y euler angle, not an angle relative to the UFO.
        inputOut.yRotationAngle = cameraFocus.GetRotationEulers().y;
        inputOut.acceleration = rewiredPlayer.GetAxis(Rewired_Acceleration_ID);
        inputOut.side = rewiredPlayer.GetAxis(Rewired_SteerAxis_ID);

        EnqueueInput(inputOut);
    }
}
