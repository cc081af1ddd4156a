/*
 * Lobby movement step: turns to the camera angles only when a gameplay camera exists, then applies
 * walking input and jump.
 */
using UnityEngine;
using Rewired;

namespace Wobbly.Game
{
    public class LobbyPlayerCharacterMovement : PlayerCharacterMovement
    {
        protected override void SimulateMovement(PlayerInput input)
        {
            if (input.bGameplayCameraExists)
                SetRotation(input.yRotationAngle, input.xRotationAngle);

            GetMovement(input.horizontal, input.vertical);
            SimulateJump(input.bJump);
        }
    }
}
