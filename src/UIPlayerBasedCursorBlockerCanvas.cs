/*
 * Shows the blocker object only while the player's last active controller is a joystick. The
 * two-argument change callback drives this; the one-argument override only forwards to the base.
 */
using Rewired;
using UnityEngine;

public class UIPlayerBasedCursorBlockerCanvas : UIPlayerBasedCanvas
{
    [SerializeField] private GameObject blocker = null;

    protected override void OnLastActiveControllerChanged(Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        if (blocker)
        {
            // A keyboard or mouse controller type deactivates the blocker, and a joystick
            // activates it.
            blocker.SetActive(controllerType == ControllerType.Joystick);
        }
    }

}
