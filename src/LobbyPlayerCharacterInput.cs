/*
 * Polls menu-scene input for the local player's character and buffers it through the base class.
 * Each throttled HandleInput call reads Rewired player 0 by action name. It enqueues only when
 * this client owns the networked object, so on a client the values are also sent to the server.
 */
using UnityEngine;
using Rewired;

public class LobbyPlayerCharacterInput : InputBufferMonoBehaviour<PlayerInput>
{
    private PlayerCharacter playerCharacter;
    private Player player;

    private MainMenuCamera mainMenuCamera;

    void Start()
    {
        // Always reads the first Rewired player; no per-character player assignment is consulted.
        player = ReInput.players.GetPlayer(0);
        mainMenuCamera = FindObjectOfType<MainMenuCamera>();
        playerCharacter = GetComponent<PlayerCharacter>();
    }

    protected override void HandleInput()
    {
        // HandleInput can run before the network object is assigned, and returning early keeps it
        // from being touched.
        if (!IsNetworkReady())
            return;

        // Only owner can control the player.
        if (networkObject.IsOwner())
        {
            // A new struct each time, so the rotation angles and camera flags stay at zero and
            // false in the lobby.
            PlayerInput playerInput = new PlayerInput();
            playerInput.horizontal = player.GetAxis("Horizontal");
            playerInput.vertical = player.GetAxis("Vertical");
            playerInput.bJump = player.GetButton("Jump");
            playerInput.bLeftArmGrab = player.GetButton("LeftArmGrab");
            playerInput.bRightArmGrab = player.GetButton("RightArmGrab");
            playerInput.bRagdoll = player.GetButton("Ragdoll");

            if(mainMenuCamera)
            {
                Camera camera = mainMenuCamera.GetCamera();
                if(camera)
                {
                    Controller controller = player.controllers.GetLastActiveController();
                    if(controller != null && controller.type != ControllerType.Joystick)
                    {
                        Vector3 lookDirPosition = playerCharacter.GetPlayerPosition();
                        Plane hPlane = new Plane(-camera.transform.forward, lookDirPosition);

                        Ray ray = camera.ScreenPointToRay(Input.mousePosition);
                        Vector3 lookAtPosition = lookDirPosition;

                        float lookDistance;
                        if (hPlane.Raycast(ray, out lookDistance))
                        {
                            lookAtPosition = ray.GetPoint(lookDistance);
                        }
                        
                        Vector3 lookDir = lookDirPosition - lookAtPosition;
                        lookDir.y = Mathf.Clamp(lookDir.y * 0.5f, -1.0f, 1.0f);
                    }
                }
            }

            EnqueueInput(playerInput);
        }
    }
}
