/*
 * Buffers one player's Rewired input for the arcade loop. UpdateUnity runs every Unity frame and
 * ORs the current state into two flag arrays. The game reads them during a step, and PostUpdate
 * clears both afterwards. Because input is gathered across every Unity frame between game steps, a
 * press that begins and ends between two steps is still seen once.
 */
using Rewired;
using UnityEngine;

public class ArcadeMachineInputManager
{
    public const int VK_UI_UP               = 0;
    public const int VK_UI_DOWN             = 1;
    public const int VK_UI_LEFT             = 2;
    public const int VK_UI_RIGHT            = 3;

    public const int VK_UI_SUBMIT           = 4;
    public const int VK_UI_CANCEL           = 5;

    public const int VK_W                   = 6;
    public const int VK_S                   = 7;
    public const int VK_A                   = 8;
    public const int VK_D                   = 9;

    public const int VK_SPACE               = 10;
    public const int VK_F                   = 11;

    /// <summary>
    /// Stays null until Assign finds an input manager, and UpdateUnity does nothing while it is
    /// null. A later Assign with a null controller keeps the previous player.
    /// </summary>
    Player player;
    /// <summary>
    /// Both arrays have 12 slots, matching key indices 0 through 11.
    /// </summary>
    bool[] inputs = new bool[12];
    bool[] inputs_Pressed = new bool[12];

    public void Assign(PlayerController playerController)
    {
        if(playerController)
        {
            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
                player = playerControllerInputManager.GetRewiredPlayer();
        }
    }

    /// <summary>
    /// Values are ORed rather than assigned, so a key stays set until PostUpdate even if it was
    /// released in a later Unity frame.
    /// </summary>
    public void UpdateUnity()
    {
        if (player != null)
        {
            // Axes are split into two keys: the positive side comes from GetButton and the
            // negative side from GetNegativeButton.
            inputs[VK_UI_UP]      |= player.GetButton("UIVertical");
            inputs[VK_UI_DOWN]    |= player.GetNegativeButton("UIVertical");
            inputs[VK_UI_LEFT]    |= player.GetButton("UIHorizontal");
            inputs[VK_UI_RIGHT]   |= player.GetNegativeButton("UIHorizontal");

            inputs[VK_UI_SUBMIT]  |= player.GetButton("UISubmit");
            inputs[VK_UI_CANCEL]  |= player.GetButton("UICancel");

            inputs[VK_W]          |= player.GetButton("Vertical");
            inputs[VK_S]          |= player.GetNegativeButton("Vertical");
            inputs[VK_A]          |= player.GetButton("Horizontal");
            inputs[VK_D]          |= player.GetNegativeButton("Horizontal");
            
            inputs[VK_SPACE]      |= player.GetButton("Jump");
            inputs[VK_F]          |= player.GetButton("ActionEnterExitInteract");

            // Pressed flags only record that a button went down in some Unity frame since the last
            // clear.
            inputs_Pressed[VK_UI_UP]      |= player.GetButtonDown("UIVertical");
            inputs_Pressed[VK_UI_DOWN]    |= player.GetNegativeButtonDown("UIVertical");
            inputs_Pressed[VK_UI_LEFT]    |= player.GetButtonDown("UIHorizontal");
            inputs_Pressed[VK_UI_RIGHT]   |= player.GetNegativeButtonDown("UIHorizontal");
            
            inputs_Pressed[VK_UI_SUBMIT]  |= player.GetButtonDown("UISubmit");
            inputs_Pressed[VK_UI_CANCEL]  |= player.GetButtonDown("UICancel");
            
            inputs_Pressed[VK_W]          |= player.GetButtonDown("Vertical");
            inputs_Pressed[VK_S]          |= player.GetNegativeButtonDown("Vertical");
            inputs_Pressed[VK_A]          |= player.GetButtonDown("Horizontal");
            inputs_Pressed[VK_D]          |= player.GetNegativeButtonDown("Horizontal");
            
            inputs_Pressed[VK_SPACE]      |= player.GetButtonDown("Jump");
            inputs_Pressed[VK_F]          |= player.GetButtonDown("ActionEnterExitInteract");
        }
    }

    /// <summary>
    /// deltaTime is not used; the method only resets both arrays.
    /// </summary>
    public void PostUpdate(float deltaTime)
    {
        for (int inputIndex = 0; inputIndex < inputs.Length; inputIndex++)
            inputs[inputIndex] = false;

        for (int inputPressedIndex = 0; inputPressedIndex < inputs_Pressed.Length; inputPressedIndex++)
            inputs_Pressed[inputPressedIndex] = false;
    }

    /// <summary>
    /// Only valid for key indices 0 through 11; other values go outside the array.
    /// </summary>
    public bool IsKeyPressed(int key)
    {
        return inputs_Pressed[key];
    }

    public bool IsKeyDown(int key)
    {
        return inputs[key];
    }
}
