/*
 * Turns the local driver's Rewired acceleration and steering axes into a BoatInput on each
 * HandleInput call, doing nothing until the network is ready or while the driver is not local.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerBoatInput : PlayerVehicleInput<BoatInput>
{
    private PlayerBoat playerBoat;

    protected override void Start()
    {
		base.Start();

		// The driver is looked up through this PlayerBoat rather than GetDriverController, so the
		// component needs a PlayerBoat on the same GameObject.
		playerBoat = GetComponent<PlayerBoat>();
	}

    protected override void HandleInput()
    {
        if (IsNetworkReady() == false)
        {
            return;
        }

        PlayerController playerController = playerBoat.GetDriverPlayerController();
        if (playerController && playerController.IsLocal())
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();

            if (inputManager)
            {
                Rewired.Player playerRewired = inputManager.GetRewiredPlayer();
                if (playerRewired != null)
                {
                    BoatInput input = new BoatInput();
                    input.acceleration = playerRewired.GetAxis("Acceleration");
                    // Steering is negated: an axis value of 0.5 becomes -0.5 in the input.
                    input.steering = -playerRewired.GetAxis("SteerAxis");

                    EnqueueInput(input, false);
                }
            }
        }
    }
}
