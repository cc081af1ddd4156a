/*
 * Copies the local driver's "Acceleration" and "SteerAxis" values into a BumperCarInput and
 * enqueues it; nothing is produced while the driver is missing or remote, or has no input manager
 * or Rewired player.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerBumperCarInput : PlayerVehicleInput<BumperCarInput>
{
	protected override void HandleInput()
	{
		PlayerController playerController = GetDriverController();
		if (playerController && playerController.IsLocal())
		{
			PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();

			if (inputManager)
			{
				Rewired.Player playerRewired = inputManager.GetRewiredPlayer();
				if (playerRewired != null)
				{
					BumperCarInput input = new BumperCarInput();
					input.acceleration = playerRewired.GetAxis("Acceleration");
					input.steering = playerRewired.GetAxis("SteerAxis");

					EnqueueInput(input, false);
				}
			}
		}
	}
}
