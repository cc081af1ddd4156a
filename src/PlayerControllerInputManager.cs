/*
 * Tracks, for one player object, which parts of its input are switched off and whether the mouse
 * cursor is shown. It keeps one list of handles per feature, so several callers can each switch a
 * feature off and it only comes back once the last of them releases it. Awake subscribes to the
 * controller's network start and local id callbacks. When the id arrives, AssignPlayer binds the
 * Rewired player, creates a dedicated PlayerEventSystem and hands it to the player's UI. Update,
 * on the owning instance only, watches the last active Rewired controller and raises
 * onControllerChanged, which sets cursor visibility. Pause and Resume bundle the disable and
 * enable calls under this component's own handle.
 */
using HawkNetworking;
using Rewired;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerControllerInputManager : MonoBehaviour
{
    /// <summary>
    /// Raised once, at the end of AssignPlayer, after the event system is set up;
    /// PlayerControllerInteractor subscribes to it to learn its player.
    /// </summary>
    public System.Action<Player> onRewiredPlayerAssigned;

    /// <summary>
    /// Raised by ShowCursor and HideCursor with the new visibility, only when the handle count
    /// moves between zero and one, and only for player id 0.
    /// </summary>
    public System.Action<bool> onMouseCursorVisibleChanged;

    /// <summary>
    /// When set, AssignPlayer calls HideCursor with a null handle. That call only has effect if the
    /// network object is already known and owned, because HideCursor returns early otherwise.
    /// </summary>
    [SerializeField] bool bHideCursorAwake = true;

    PlayerController playerController;
    PlayerControllerInteractor controllerInteractor;
    HawkNetworkObject networkObject;
    Player player;
    PlayerEventSystem playerEventSystem; //EventSystem is designed to apply to all ui in a scene. This makes PlayerBasedUI interact to player inputs.
    PlayerBasedUI playerBasedUI;

    /// <summary>
    /// Each list holds the objects currently asking for one feature to be off, or for
    /// cursorShowHandles, on. Disable methods add a handle and act when the count becomes one.
    /// Enable methods remove it, prune null or destroyed Unity objects, and act when the count
    /// becomes zero. Example: two menus disable camera input, one re-enables, the count is 1 and
    /// the camera stays off.
    /// </summary>
    List<System.Object> inputDisableHandles = new();
    List<System.Object> inputGameplayCameraDisableHandles = new();
    List<System.Object> inputInteratorDisableHandles = new();
    List<System.Object> cursorShowHandles = new();
    List<System.Object> pauseInputHandles = new();
    List<System.Object> uiInputHandles = new();

    /// <summary>
    /// Visibility wanted by the handle logic, kept apart from Cursor.visible so OnControllerChanged
    /// can restore it when the player switches back to mouse and keyboard.
    /// </summary>
    bool bCursorVisible = true;

    /// <summary>
    /// Last seen device class and type; UpdateControllerChange compares against these so the event
    /// fires only on a real change.
    /// </summary>
    bool bMouseKeyboard;
    ControllerType controllerType;

    public delegate void ControllerChanged(bool bMouseKeyboard, ControllerType controllerType);
    public event ControllerChanged onControllerChanged;

    void Awake()
    {
        playerController = GetComponent<PlayerController>();
        playerController.networkStart.AddCallback(NetworkStart);
        // The second argument is the local id used to look up the Rewired player; the first is
        // ignored here.
        playerController.onLocalPlayeridAssigned += (x, y) =>
        {
            AssignPlayer(PlatformInstance.Instance.GetRewiredPlayerByLocalID(y));
        };
    }

    void AssignPlayer(Player player)
    {
        // A player is bound only once. Later assignments are logged and dropped, so the event
        // system and UI hookup are not repeated.
        if (this.player != null)
        {
            Debug.LogError("Player is already assigned");
            return;
        }

        this.player = player;

        // The event system lives on its own new root GameObject, which OnDestroy removes along
        // with this component.
        if (!playerEventSystem)
        {
            GameObject eventSystemGo = new GameObject(gameObject.name + "_PlayerEventSystem");
            playerEventSystem = eventSystemGo.AddComponent<PlayerEventSystem>();
        }

        if (playerController)
        {
            playerBasedUI = playerController.GetPlayerBasedUI();
        }

        if (playerEventSystem)
        {
            playerEventSystem.SetPlayers(new Player[] { player });
            if (playerBasedUI)
            {
                playerBasedUI.SetPlayerEventSystem(playerEventSystem);
            }
        }

        if (bHideCursorAwake)
        {
            HideCursor(null);
        }

        onRewiredPlayerAssigned?.Invoke(player);
    }

    private void Start()
    {
        controllerInteractor = playerController.GetPlayerControllerInteractor();
        playerBasedUI = playerController.GetPlayerBasedUI();

        // Subscribing its own handler means every change detected in Update also updates the
        // cursor.
        onControllerChanged += OnControllerChanged;
    }

    void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    void OnControllerChanged(bool bMouseKeyboard, ControllerType controllerType)
    {
        // Only the owning instance touches the global Cursor, so remote copies of this player
        // never change the local cursor.
        if (networkObject == null || !networkObject.IsOwner())
        {
            return;
        }

        // Only the Rewired player with id 0 changes Cursor.visible; others leave it alone.
        if (player.id == 0)
        {
            if (bMouseKeyboard)
            {
                Cursor.visible = bCursorVisible; //To show cursor input only works when using mouse.
            }
            else
            {
                Cursor.visible = false;
            }
        }
    }

    void Update()
    {
        if (networkObject == null || !networkObject.IsOwner())
        {
            return;
        }

        UpdateControllerChange();
    }

    void UpdateControllerChange()
    {
        if (player != null)
        {
            // GetLastActiveController gives null until a controller of this player has been used,
            // and then nothing changes.
            var controller = player.controllers.GetLastActiveController();
            if (controller != null)
            {
                bool KeyboardOrMouse = (controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse);
                ControllerType type = controller.type;
                // Fires when moving between keyboard or mouse and any other device, or between two
                // different non-keyboard types. Switching between keyboard and mouse does not
                // fire, since both count as one class. Example: last device was Mouse, then a
                // joystick button is pressed; KeyboardOrMouse is false against true, so the event
                // fires with the joystick type.
                if (KeyboardOrMouse != bMouseKeyboard || (type != controllerType && !KeyboardOrMouse))
                {
                    bMouseKeyboard = KeyboardOrMouse;
                    controllerType = type;
                    onControllerChanged?.Invoke(bMouseKeyboard, controllerType);
                }
            }
        }
    }

    /// <summary>
    /// Finds the IInputControl on the player transform or a parent and asks it to reset its
    /// controls. DisableGameplayInput calls this by default, and Pause calls it too.
    /// </summary>
    public void ResetPlayerInput()
    {
        if (playerController)
        {
            Transform playerTransform = playerController.GetPlayerTransform();
            if (playerTransform)
            {
                IInputControl inputControl = playerTransform.GetComponentElseParent<IInputControl>();
                if (inputControl != null)
                {
                    inputControl.ResetControls(playerController);
                }
            }
        }
    }

    void OnDestroy()
    {
        if (playerEventSystem)
        {
            Destroy(playerEventSystem.gameObject);
            playerEventSystem = null;
        }
    }

    public void EnableGameplayInput(object handle)
    {
        EnableGameplayCameraInput(handle);
        EnablePlayerTransformInput(handle);
        EnableInteratorInput(handle);
    }

    /// <summary>
    /// Passing false for bResetTransformInput skips the ResetPlayerInput step.
    /// </summary>
    public void DisableGameplayInput(object handle, bool bResetTransformInput = true)
    {
        DisableGameplayCameraInput(handle);
        DisablePlayerTransformInput(handle);
        DisableInteratorInput(handle);

        if (bResetTransformInput)
        {
            ResetPlayerInput();
        }
    }

    public void EnableGameplayCameraInput(object handle)
    {
        if (!playerController)
        {
            return;
        }

        // Removing an absent handle does nothing. The prune then drops null entries and destroyed
        // Unity objects, which compare equal to null, so a destroyed owner stops blocking at the
        // next enable call.
        inputGameplayCameraDisableHandles.Remove(handle);

        inputGameplayCameraDisableHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

        if (inputGameplayCameraDisableHandles.Count == 0)
        {
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
            {
                gameplayCamera.EnableInput();
            }
        }
    }

    public void DisableGameplayCameraInput(object handle)
    {
        if (!playerController)
        {
            return;
        }

        // A handle already in the list is ignored, so repeated disables by one caller need only
        // one enable. The camera is told to disable only on the step from zero to one handle.
        if (!inputGameplayCameraDisableHandles.Contains(handle))
        {
            inputGameplayCameraDisableHandles.Add(handle);

            if (inputGameplayCameraDisableHandles.Count == 1)
            {
                GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
                if (gameplayCamera)
                {
                    gameplayCamera.DisableInput();
                }
            }
        }
    }

    public void EnablePlayerTransformInput(object handle)
    {
        inputDisableHandles.Remove(handle);

        inputDisableHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

        if (inputDisableHandles.Count == 0)
        {
            if (playerController)
            {
                Transform playerTransform = playerController.GetPlayerTransform();

                if (playerTransform)
                {
                    IInputControl inputControl = playerTransform.GetComponentElseParent<IInputControl>();
                    // Transform controls are enabled only when a HawkNetworkBehaviour is also
                    // found on it or a parent. The character's IInputControl is then enabled
                    // separately.
                    if (inputControl != null && playerTransform.GetComponentElseParent<HawkNetworkBehaviour>() != null)
                    {
                        inputControl.EnableControls(playerController);
                    }
                }

                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    IInputControl inputControl = playerCharacter.GetComponentElseParent<IInputControl>();
                    if (inputControl != null)
                    {
                        inputControl.EnableControls(playerController);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirrors EnablePlayerTransformInput: the handle is added once, and controls are disabled only
    /// when it is the first handle. Unlike the camera version, the handle is recorded even without
    /// a player controller.
    /// </summary>
    public void DisablePlayerTransformInput(object handle)
    {
        if (!inputDisableHandles.Contains(handle))
        {
            inputDisableHandles.Add(handle);

            if (inputDisableHandles.Count == 1)
            {
                if (playerController)
                {
                    Transform playerTransform = playerController.GetPlayerTransform();

                    if (playerTransform)
                    {
                        IInputControl inputControl = playerTransform.GetComponentElseParent<IInputControl>();
                        if (inputControl != null && playerTransform.GetComponentElseParent<HawkNetworkBehaviour>() != null)
                        {
                            inputControl.DisableControls(playerController);
                        }
                    }

                    PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                    if (playerCharacter)
                    {
                        IInputControl inputControl = playerCharacter.GetComponentElseParent<IInputControl>();
                        if (inputControl != null)
                        {
                            inputControl.DisableControls(playerController);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// UI handles only feed IsUIInputEnabled; no component is switched on or off here.
    /// </summary>
    public void EnableUIInput(object handle)
    {
        uiInputHandles.Remove(handle);

        uiInputHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));
    }

    /// <summary>
    /// There is no duplicate check here, and Remove takes out one entry, so each DisableUIInput
    /// needs its own EnableUIInput.
    /// </summary>
    public void DisableUIInput(object handle)
    {
        uiInputHandles.Add(handle);
    }

    /// <summary>
    /// Interactor input is switched through SetInteratorInputEnabled. The interactor ignores that
    /// call while it holds lock handles of its own.
    /// </summary>
    public void EnableInteratorInput(object handle)
    {
        inputInteratorDisableHandles.Remove(handle);

        inputInteratorDisableHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

        if (inputInteratorDisableHandles.Count == 0)
        {
            if (controllerInteractor)
            {
                controllerInteractor.SetInteratorInputEnabled(true);
            }
        }
    }

    public void DisableInteratorInput(object handle)
    {
        if (!inputInteratorDisableHandles.Contains(handle))
        {
            inputInteratorDisableHandles.Add(handle);

            if (inputInteratorDisableHandles.Count == 1)
            {
                if (controllerInteractor)
                {
                    controllerInteractor.SetInteratorInputEnabled(false);
                }
            }
        }
    }

    public void ShowCursor(object handle)
    {
        // Cursor handles are only tracked once the player and owning network object exist and
        // Rewired is ready. Calls made before that are dropped, not queued.
        if (player == null || networkObject == null || !networkObject.IsOwner())
        {
            return;
        }

        if (!ReInput.isReady)
        {
            return;
        }

        if (player.id == 0)
        {
            if (!cursorShowHandles.Contains(handle))
            {
                cursorShowHandles.Add(handle);

                if (cursorShowHandles.Count == 1)
                {
                    // Cursor.visible changes only on mouse and keyboard, but the flag and the
                    // Confined lock are always set, so OnControllerChanged can show the cursor
                    // later.
                    if (bMouseKeyboard)
                    {
                        Cursor.visible = true;
                    }

                    bCursorVisible = true;
                    Cursor.lockState = CursorLockMode.Confined;

                    onMouseCursorVisibleChanged?.Invoke(bCursorVisible);
                }
            }
        }
    }

    public void HideCursor(object handle)
    {
        if (player == null || networkObject == null || !networkObject.IsOwner())
        {
            return;
        }

        if (!ReInput.isReady)
        {
            return;
        }

        if (player.id == 0)
        {
            // Drop this caller, then prune dead entries. The cursor hides and locks only once no
            // handle remains.
            cursorShowHandles.Remove(handle);

            cursorShowHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

            if (cursorShowHandles.Count == 0)
            {
                if (bMouseKeyboard)
                {
                    Cursor.visible = false;
                }

                bCursorVisible = false;
                Cursor.lockState = CursorLockMode.Locked;

                onMouseCursorVisibleChanged?.Invoke(bCursorVisible);
            }
        }
        else
        {
            // For any other player id, only the flag is cleared and the shared Cursor is not
            // touched.
            bCursorVisible = false;
        }
    }

    /// <summary>
    /// Only the first Pause, while no pause handle exists, disables gameplay, camera and UI input
    /// and shows the cursor, all under this component as handle. Example: menu A pauses (count 0,
    /// runs, then 1); menu B pauses (count 1, skips, then 2).
    /// </summary>
    public void Pause(object handle)
    {
        if (pauseInputHandles.Count == 0)
        {
            DisableGameplayInput(this);
            DisableGameplayCameraInput(this);
            DisableUIInput(this);

            ShowCursor(this);
            ResetPlayerInput();

            playerBasedUI?.DisableCanvases();
        }

        pauseInputHandles.Add(handle);
    }
    /// <summary>
    /// Pruning runs before removal, and input returns only when the last pause handle is gone.
    /// Since Pause and Resume use this component as handle, other callers' handles still keep their
    /// features off.
    /// </summary>
    public void Resume(object handle)
    {
        pauseInputHandles.RemoveAll(x => x == null || (x is UnityEngine.Object unityObject && unityObject == null));

        pauseInputHandles.Remove(handle);

        if (pauseInputHandles.Count == 0)
        {
            EnableGameplayInput(this);
            EnableGameplayCameraInput(this);
            EnableUIInput(this);

            HideCursor(this);

            playerBasedUI?.EnableCanvases();
        }
    }

    public bool IsCursorVisible()
    {
        return bCursorVisible;
    }

    public PlayerEventSystem GetPlayerEventSystem()
    {
        return playerEventSystem;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public Player GetRewiredPlayer()
    {
        return player;
    }

    public bool IsUsingMouseKeyboard()
    {
        return bMouseKeyboard;
    }

    public bool IsCursorShowEnabled()
    {
        return cursorShowHandles.Count != 0;
    }

    /// <summary>
    /// True only while no handle asks for the cursor to be shown and no handle disables transform
    /// input; the interactor checks this before showing prompts.
    /// </summary>
    public bool IsGameplayInputEnabled()
    {
        return (cursorShowHandles.Count == 0 && inputDisableHandles.Count == 0);
    }

    public bool IsUIInputEnabled()
    {
        return uiInputHandles.Count == 0;
    }
}
