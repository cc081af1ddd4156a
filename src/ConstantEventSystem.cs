/*
 * Runs the UI event system on top of Rewired input for every Rewired player. Start turns off the
 * EventSystem's own navigation events, configures the input module and registers all Rewired
 * players. Each LateUpdate first drops dead lock handles and skips the base update while any lock
 * remains, then enables mouse input only when some player last used keyboard or mouse. Callers
 * pair LockInput and UnlockInput with the same handle, and register extra mouse sources through
 * AddMouse and RemoveMouse.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;
using Rewired.UI;
using Rewired.Integration.UnityUI;
using Rewired.Data.Mapping;

public class ConstantEventSystemInstance : UnitySingleton<ConstantEventSystem>
{

}

[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.Persistent, UnitySingletonAttribute.Type.CreateOnLoad }, false)]
[RequireComponent(typeof(UnityEngine.EventSystems.EventSystem))]
[RequireComponent(typeof(RewiredStandaloneInputModule))]
public class ConstantEventSystem : PlayerEventSystem
{
    // Each object here holds the input lock. The list never keeps duplicates, so one UnlockInput
    // with a handle fully releases it.
    private List<object> lockInputHandles = new List<object>();

    private RewiredStandaloneInputModule inputModule;

    protected override void Start()
    {
        base.Start();

        EventSystem eventSystem = GetComponent<UnityEngine.EventSystems.EventSystem>();

        if (eventSystem)
        {
            eventSystem.sendNavigationEvents = false;
        }

        inputModule = GetComponent<RewiredStandaloneInputModule>();

        if (inputModule)
        {
            inputModule.UseAllRewiredGamePlayers = false;
            inputModule.UseRewiredSystemPlayer = false;
            inputModule.UsePlayingPlayersOnly = false;
        }

        SetPlayers(Rewired.ReInput.players.Players);
    }

    protected override void LateUpdate()
    {
        //Lock input system
        lockInputHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

        // Null handles and destroyed Unity objects were just pruned, so a locker that is destroyed
        // without calling UnlockInput stops blocking input. While any live handle is left, the
        // base per-frame processing is skipped for this frame.
        if (lockInputHandles.Count == 0)
        {
            base.LateUpdate();
        }

        // Runs even while input is locked, so the mouse permission stays current.
        HandleMouseHoveringBug();
    }

    /// <summary>
    /// Needed to fix a rare bug seeing the mouse cursor hovering UI buttons
    /// despite being locked to the center, use controller, or player being
    /// asleep.
    /// </summary>
    private void HandleMouseHoveringBug()
    {
        if (!Rewired.ReInput.isReady)
            return;

        System.Collections.Generic.IList<Rewired.Player> players = Rewired.ReInput.players.Players;
        bool bAllowMouseInput = false;

        // One player whose last active controller is keyboard or mouse is enough to allow mouse
        // input. If every player last used another controller type or none, it stays off.
        for (int i = 0; i < players.Count; i++)
        {
            Controller controller = players[i].controllers.GetLastActiveController();

            if (controller != null)
            {
                switch (controller.type)
                {
                    case ControllerType.Keyboard:
                    case ControllerType.Mouse:
                        bAllowMouseInput = true;
                        break;
                }
            }
        }

        inputModule.allowMouseInput = bAllowMouseInput;
    }

    public void LockInput(object handle)
    {
        if (lockInputHandles.Contains(handle) == false)
        {
            lockInputHandles.Add(handle);
        }
    }

    public void UnlockInput(object handle)
    {
        lockInputHandles.Remove(handle);
    }

    #region Mouse Inputs

    public void AddMouse(PlayerMouse playerMouse)
    {
        if (inputModule)
        {
            inputModule.AddMouseInputSource(playerMouse);
        }
    }

    public void RemoveMouse(PlayerMouse playerMouse)
    {
        if (inputModule)
        {
            inputModule.RemoveMouseInputSource(playerMouse);
        }
    }

    #endregion
}
