using System;
using Rewired;
using Rewired.Data.Mapping;
using UnityEngine;

/// <summary>
/// Button sprites used while the player's last active controller is one of the given joystick
/// hardware maps.
/// </summary>
[Serializable]
public class ButtonPlatformSpriteState
{
    [SerializeField]
    private HardwareJoystickMap[] joystick;

    public ButtonPlatformSpriteStateData buttonSpriteState;

    public bool IsUsingControls(Controller controller)
    {
        if (controller == null || joystick == null)
        {
            return false;
        }

        return Array.Find(joystick, x => x && x.Guid == controller.hardwareTypeGuid) != null;
    }
}
