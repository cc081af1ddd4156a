/*
 * Defines the aim-and-fire input that a local cannon driver produces and that is written to the
 * network, plus the component that builds it. The component builds the input from the camera focus
 * angles and the VehicleFire button whenever the base class asks for input.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public struct ControlledCannonInput : IInput
{
    public float cameraY;
    public float cameraX;
    public bool bFire;

    public void ResetInput()
    {
        
    }

    public void Deserialize(HawkNetReader reader)
    {
        cameraX = reader.ReadCompressedAngle();
        cameraY = reader.ReadCompressedAngle();
        bFire = reader.ReadBoolean();
    }

    /// <summary>
    /// The order must match Deserialize: cameraX, cameraY, then the fire flag.
    /// </summary>
    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedAngle(cameraX);
        writer.WriteCompressedAngle(cameraY);
        writer.Write(bFire);
    }
}

public class PlayerControlledCannonInput : ActionInteractInputMonoBehaviour<ControlledCannonInput>
{
    private CameraFocusVehicle cameraFocus;
    
    protected override void Start()
    {
        base.Start();

        cameraFocus = GetComponentInChildren<CameraFocusVehicle>();
    }

    /// <summary>
    /// Input is queued only for a local driver that has a Rewired player and a CameraFocusVehicle
    /// in its children; otherwise nothing is queued on this call.
    /// </summary>
    protected override void HandleInput()
    {
        if (!cameraFocus)
        {
            return;
        }
        
        PlayerController playerController = GetDriverController();
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                Player player = inputManager.GetRewiredPlayer();
                if (player != null)
                {
                    // The focus's x and y rotations become pitch and yaw; the cannon later negates
                    // and clamps the pitch.
                    Vector3 rotationInput = cameraFocus.GetRotationEulers();
                    ControlledCannonInput input = new ControlledCannonInput()
                    {
                        cameraX = rotationInput.x,
                        cameraY = rotationInput.y,
                        bFire = player.GetButton("VehicleFire")
                    };
                    
                    EnqueueInput(input);
                }
            }    
        }
    }
}
