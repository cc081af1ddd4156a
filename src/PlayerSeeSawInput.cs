/*
 * Samples the local driver's Jump button into a one-flag SeeSawInput and passes it to the base
 * class queue. The input is sent over the network as a single boolean.
 */
using UnityEngine;
using Rewired;
using HawkNetworking;

public struct SeeSawInput : IInput
{
    public bool bPushup;

    public void ResetInput()
    {
        bPushup = false;
    }
    public void Deserialize(HawkNetReader reader)
    {
        bPushup = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(bPushup);
    }
}

public class PlayerSeeSawInput : ActionInteractInputMonoBehaviour<SeeSawInput>
{
    protected override void HandleInput()
    {
        PlayerController playerController = GetDriverController();
        // Only a local driver produces input; for any other player this returns early.
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }
        PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        if (!playerControllerInputManager)
        {
            return;
        }
        Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
        if (rewiredPlayer == null)
        {
            return;
        }
        SeeSawInput input = new SeeSawInput();
        // GetButton is true on every frame the button is held, not just the frame it is pressed.
        input.bPushup = rewiredPlayer.GetButton("Jump");
        EnqueueInput(input, false);
    }
}
