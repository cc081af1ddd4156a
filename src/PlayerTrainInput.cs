/*
 * Defines the train's networked input and fills it each frame from the local driver's Acceleration
 * axis and Horn button.
 */
using UnityEngine;
using HawkNetworking;
using Rewired;

public struct TrainInput : IInput, IHawkMessage
{
    public float acceleration;
    public bool bHorn;

    public void ResetInput()
    {
        // Only acceleration is cleared here; bHorn keeps its value.
        acceleration = 0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        // The read order must mirror Serialize: acceleration first, then the horn flag.
        acceleration = reader.ReadCompressedSingleInput();
        bHorn = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.Write(bHorn);
    }
}

public class PlayerTrainInput : PlayerVehicleInput<TrainInput>
{
    protected override void HandleInput()
    {
        PlayerController driver = GetDriverController();
        if (!driver || !driver.IsLocal())
            return;
        PlayerControllerInputManager playerControllerInputManager = driver.GetPlayerControllerInputManager();
        if (!playerControllerInputManager)
            return;
        Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
        if (rewiredPlayer == null)
            return;

        TrainInput inputOut = new TrainInput();
        inputOut.acceleration = rewiredPlayer.GetAxis("Acceleration");
        inputOut.bHorn = rewiredPlayer.GetButton("Horn");

        EnqueueInput(inputOut);
    }
}
