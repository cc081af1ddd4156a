/*
 * Polls the owning player's Rewired controls for a player character and buffers them, along with
 * the camera's orientation, for the base class to send to the server. Action ids and the camera
 * focus are looked up once in Start and reused on every throttled HandleInput call.
 */
using UnityEngine;
using Rewired;

public class PlayerCharacterInput : InputBufferMonoBehaviour<PlayerInput>
{
    private PlayerCharacter playerCharacter;
    private CameraFocus cameraFocus;

    private int horizontal_ID;
    private int vertical_ID;
    private int jump_ID;
    private int leftArmGrab_id;
    private int rightArmGrab_id;
    private int ragdoll_id;

    private float delayCameraTime;

    void Start()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
        cameraFocus = playerCharacter.GetCameraFocus();

        // Resolving action names to ids once lets each poll use integer lookups instead of name
        // lookups.
        horizontal_ID = ReInput.mapping.GetActionId("Horizontal");
        vertical_ID = ReInput.mapping.GetActionId("Vertical");
        jump_ID = ReInput.mapping.GetActionId("Jump");
        leftArmGrab_id = ReInput.mapping.GetActionId("LeftArmGrab");
        rightArmGrab_id = ReInput.mapping.GetActionId("RightArmGrab");
        ragdoll_id = ReInput.mapping.GetActionId("Ragdoll");
    }

    protected override void HandleInput()
    {
        if (!IsNetworkReady())
            return;

        if (playerCharacter)
        {
            Player player = playerCharacter.GetRewiredPlayer();
            GameplayCamera gameplayCamera = playerCharacter.GetGameplayCamera();

            // Only owner can control the player.
            if (player != null && gameplayCamera && networkObject.IsOwner())
            {
                // Unset fields start at zero and false, so without a camera focus both angles are
                // zero and bCameraInit stays false.
                PlayerInput playerInput = new PlayerInput();
                playerInput.horizontal = player.GetAxis(horizontal_ID);
                playerInput.vertical = player.GetAxis(vertical_ID);
                playerInput.bJump = player.GetButton(jump_ID);
                playerInput.bLeftArmGrab = player.GetButton(leftArmGrab_id);
                playerInput.bRightArmGrab = player.GetButton(rightArmGrab_id);
                playerInput.bRagdoll = player.GetButton(ragdoll_id);
                // Set from the focus cached in Start, which is not looked up again.
                playerInput.bGameplayCameraExists = cameraFocus != null;

                if(cameraFocus)
                {
                    CameraFocusPlayerCharacter cameraFocusPlayerCharacter = cameraFocus as CameraFocusPlayerCharacter;
                    // Before the player-character focus has done its initial rotation, or for
                    // another focus type, no pitch is sent and the yaw is taken from the focus
                    // transform's world rotation.
                    if(cameraFocusPlayerCharacter && cameraFocusPlayerCharacter.HasDoneInitialRotation())
                    {
                        Vector3 rotationAxis = cameraFocusPlayerCharacter.GetRotationAxis();
                        playerInput.xRotationAngle = rotationAxis.x;
                        playerInput.yRotationAngle = rotationAxis.y;
                    }
                    else
                    {
                        playerInput.xRotationAngle = 0.0f;
                        playerInput.yRotationAngle = cameraFocus.transform.eulerAngles.y;
                    }
                    playerInput.bCameraInit = true;
                }

                EnqueueInput(playerInput);
            }
        }
    }
}
