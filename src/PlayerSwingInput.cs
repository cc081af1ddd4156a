/*
 * Reads the local driver's Vertical axis into a SwingInput and queues it. The value travels over
 * the network in the compressed form WriteCompressedInput writes.
 */
using HawkNetworking;
using UnityEngine;
using Rewired;

public struct SwingInput : IInput
{
    public float vertical;

    public void ResetInput()
    {
        vertical = 0f;
    }
    public void Deserialize(HawkNetReader reader)
    {
        // This compressed read must match the compressed write in Serialize, or the reader falls
        // out of step with the stream.
        vertical = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(vertical);
    }
}

public class PlayerSwingInput : ActionInteractInputMonoBehaviour<SwingInput>
{
    protected override void HandleInput()
    {
        // Nothing is read until actionEnterExitInteract is set.
        if (!actionEnterExitInteract)
        {
            return;
        }

        PlayerController playerController = GetDriverController();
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

        SwingInput input = new SwingInput();
        // Rewired axes normally range from -1 to 1.
        input.vertical = rewiredPlayer.GetAxis("Vertical");

        EnqueueInput(input, false);
    }
}
