/*
 * Wraps the road input with a camera yaw for the wrecking ball vehicle. HandleInput fills the road
 * part through PlayerVehicleRoadInput.FillInput and adds the camera's horizontal angle around the
 * vehicle. The explicit IVehicleRoadInput implementation returns only the road part, so road
 * driving code can read it.
 */
using UnityEngine;
using Rewired;

[System.Serializable]
public struct VehicleWreckingBallInput : IInput, HawkNetworking.IHawkMessage
{
    public VehicleRoadInput roadInput;
    public float cameraY;

    public void ResetInput()
    {
        roadInput.ResetInput();
    }

    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        // The road input is read first and the angle second, matching Serialize.
        roadInput.Deserialize(reader);
        cameraY = reader.ReadCompressedAngle();
    }

    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        roadInput.Serialize(writer);
        writer.WriteCompressedAngle(cameraY);
    }
}

public class PlayerVehicleWrecklingBallInput : PlayerVehicleInput<VehicleWreckingBallInput>, IVehicleRoadInput
{
    [Tooltip("Whether we use the gamepad triggers to accelerate/deaccelerate")] [SerializeField]
    private bool bUseTriggers = true;
    CameraFocusVehicle cameraFocus;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        cameraFocus = GetComponentInChildren<CameraFocusVehicle>();
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;

        PlayerController playerController = GetDriverController();
        if (playerController is null)
            return;
        if (!playerController.IsLocal())
            return;
        PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        if (playerControllerInputManager is null)
            return;
        Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
        if (rewiredPlayer == null)
            return;

        VehicleRoadInput roadInput = PlayerVehicleRoadInput.FillInput(rewiredPlayer, bUseTriggers);

        //Get forward angle of camera and car
        Vector3 dir = networkObject.GetNetworkBehaviour().transform.position - playerController.GetGameplayCamera().transform.position;
        dir.y = 0f;
        float cameraVehicleAngle = Vector3.SignedAngle(dir.normalized, networkObject.GetNetworkBehaviour().transform.forward, Vector3.up);
        // Offset by 180 degrees: with the camera straight behind the vehicle, the signed angle is
        // 0 and cameraY becomes 180.
        cameraVehicleAngle += 180f;
        cameraVehicleAngle = HawkMathUtils.Clamp0360(cameraVehicleAngle);


        VehicleWreckingBallInput inputOut = new VehicleWreckingBallInput();
        inputOut.roadInput = roadInput;
        // Without a camera focus, cameraY stays 0, but the input is still queued.
        if (cameraFocus)
        {
            inputOut.cameraY = cameraVehicleAngle;
        }

        EnqueueInput(inputOut);
    }

    VehicleRoadInput IVehicleRoadInput.GetLatestInput()
    {
        return GetLatestInput().roadInput;
    }
}
