/*
 * Defines the plane input and the component that fills it. For the local driver, once the network
 * is ready, HandleInput reads the "Acceleration" axis, takes pitch and yaw straight from the
 * driving character's gameplay camera transform, and enqueues the result.
 */
using HawkNetworking;
using UnityEngine;

public struct PlaneInput : IInput
{
    public float acceleration;
    public float xRotationAngle;
    public float yRotationAngle;

	public void Deserialize(HawkNetReader reader)
    {
        acceleration = reader.ReadCompressedSingleInput();
        xRotationAngle = reader.ReadCompressedAngle();
        yRotationAngle = reader.ReadCompressedAngle();
	}

    /// <summary>
    /// Only acceleration is reset; the two angles keep their last values.
    /// </summary>
    public void ResetInput()
    {
        acceleration = 0.0f;
    }

	public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedAngle(xRotationAngle);
        writer.WriteCompressedAngle(yRotationAngle);
    }
}

[DisallowMultipleComponent]
public class PlayerPlaneInput : PlayerVehicleInput<PlaneInput>
{
    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;

        PlayerController playerController = GetDriverController();
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();

            PlayerCharacter characterAtHelm = playerController.GetPlayerCharacter();
            if (characterAtHelm && inputManager)
            {
                // Unlike the other vehicles here, the angles come from the character's gameplay
                // camera, so no input is built while the character has none.
                GameplayCamera gameplayCamera = characterAtHelm.GetGameplayCamera();
                if (gameplayCamera)
                {
                    Rewired.Player playerRewired = inputManager.GetRewiredPlayer();
                    if (playerRewired != null)
                    {

                        PlaneInput input = new PlaneInput();
                        input.acceleration = playerRewired.GetAxis("Acceleration");
                        // eulerAngles come back in the 0 to 360 range, so a camera pitched up 10
                        // degrees gives 350.
                        input.xRotationAngle = gameplayCamera.transform.eulerAngles.x;
                        input.yRotationAngle = gameplayCamera.transform.eulerAngles.y;

                        EnqueueInput(input, false);
                    }
                }
            }
        }
    }
}
