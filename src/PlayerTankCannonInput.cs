/*
 * Reads the local driver's aim and fire button for a tank cannon and queues them as
 * VehicleTankCannonInput. Pitch comes from the vehicle camera focus, and yaw is the camera's
 * horizontal angle measured against the tank's forward. Without a vehicle camera focus or gameplay
 * camera, a default input with no aim and no shot is queued.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public class PlayerTankCannonInput : ActionInteractInputMonoBehaviour<VehicleTankCannonInput>
{
    /// <summary>
    /// These are static, so the Rewired action lookup happens once for all instances.
    /// </summary>
    private static bool bRewired_Input_Setup;
    private static int Rewired_bShoot_id;

    [SerializeField] PlayerVehicleRoad tankRoadVehicle;
    ActionEnterExitInteract actionInteract;

    /// <summary>
    /// Left empty, so the base class's Start does not run for this component.
    /// </summary>
    protected override void Start()
    {
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        actionInteract = GetComponent<ActionEnterExitInteract>();
    }

    void InputSetup ()
    {
        if (bRewired_Input_Setup)
            return;
        bRewired_Input_Setup = true;
        Rewired_bShoot_id = ReInput.mapping.GetActionId("VehicleFire");
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;

        InputSetup();
        PlayerController playerController = actionInteract.GetDriverController();
        // Falls back to the road vehicle's driver when nobody holds the cannon seat.
        if(playerController is null) {
            playerController = tankRoadVehicle.GetDriverPlayerController();
        }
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

        InputSetup();
        VehicleTankCannonInput inputOut = new VehicleTankCannonInput();
        CameraFocusVehicle cameraFocusPlayer = playerController.GetCurrentCameraFocus() as CameraFocusVehicle;
        if (cameraFocusPlayer && playerController.GetGameplayCamera())
        {
            //Get forward angle of camera and car
            Vector3 dir = tankRoadVehicle.transform.position - playerController.GetGameplayCamera().transform.position;
            dir.y = 0f;
            // For example, a camera straight behind the tank gives a flattened direction equal to
            // the tank's forward and an angle of 0.
            float cameraVehicleAngle = Vector3.SignedAngle(dir.normalized, tankRoadVehicle.transform.forward, Vector3.up);
            cameraVehicleAngle = HawkMathUtils.Clamp0360(cameraVehicleAngle);
            inputOut.xRotation = cameraFocusPlayer.GetRotationEulers().x;
            inputOut.yRotation = cameraVehicleAngle;
            inputOut.bShoot = rewiredPlayer.GetButton(Rewired_bShoot_id);
        }

        EnqueueInput(inputOut);
    }
}
