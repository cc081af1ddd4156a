/*
 * Binds a UI canvas to one local player. A PlayerBasedUI and a PlayerController are assigned from
 * outside, and the Rewired player comes from the controller's input manager, either at once or
 * when the manager's onRewiredPlayerAssigned event fires. Once that player is known, its
 * last-active-controller changes are forwarded to the base handler, and GetActiveControllerType
 * reads the same player. Elements the canvas creates are attached to the PlayerBasedUI, and cursor
 * and gameplay-input toggles go to the player's input manager with this canvas passed in.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine.AddressableAssets;

public class UIPlayerBasedCanvas : UICanvas, IUIPlayerBased
{
    protected PlayerBasedUI playerBasedUI = null;

    protected PlayerController playerController = null;
    /// <summary>
    /// Set once by OnRewiredPlayerAssigned and null until then; every hook, unhook and
    /// controller-type query checks for that.
    /// </summary>
    private Rewired.Player player = null;

    public void AssignPlayerBasedUI(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    /// <summary>
    /// Requires a non-null playerController, because its input manager is read without a check. If
    /// the manager already holds a Rewired player, that player is applied now; otherwise the
    /// handler waits on the event and removes itself after its first call.
    /// </summary>
    public virtual void AssignPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;

        PlayerControllerInputManager controllerInputManager = playerController.GetPlayerControllerInputManager();
        if (controllerInputManager)
        {
            if (controllerInputManager.GetRewiredPlayer() != null)
            {
                OnRewiredPlayerAssigned(controllerInputManager.GetRewiredPlayer());
            }
            else
            {
                controllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
            }
        }
    }

    /// <summary>
    /// Only the first player is kept: a second call logs an error and leaves the field unchanged.
    /// Dropping the event subscription here makes the handler run once, and unhooking before
    /// hooking keeps the delegate from being added twice to the same player.
    /// </summary>
    private void OnRewiredPlayerAssigned(Rewired.Player player)
    {
        if (this.player != null)
        {
            Debug.LogError("You've already assigned a player");
            return;
        }

        this.player = player;

        if (playerController)
        {
            PlayerControllerInputManager controllerInputManager = playerController.GetPlayerControllerInputManager();
            if (controllerInputManager)
            {
                controllerInputManager.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
            }
        }

        UnhookLastActiveControllerChangedEvent();
        HookLastActiveControllerChangedEvent();
    }

    protected override void HookLastActiveControllerChangedEvent()
    {
        Rewired.Player player = GetRewiredPlayer();
        if (player != null)
        {
            player.controllers.AddLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
        }
    }

    protected override void UnhookLastActiveControllerChangedEvent()
    {
        Rewired.Player player = GetRewiredPlayer();
        if (player != null)
        {
            player.controllers.RemoveLastActiveControllerChangedDelegate(OnLastActiveControllerChanged);
        }
    }

    /// <summary>
    /// Adapts Rewired's two-argument delegate to the base handler, which takes only the controller.
    /// </summary>
    private void OnLastActiveControllerChanged(Rewired.Player player, Controller controller)
    {
        OnLastActiveControllerChanged(controller);
    }

    /// <summary>
    /// Wraps the caller's callback so the new element is attached to the PlayerBasedUI before
    /// onCreated sees it; onCreated may be null.
    /// </summary>
    public override void CreateAddressable(AssetReference prefab, System.Action<UIElement> onCreated)
    {
        System.Action<UIElement> callback = (UIElement x) =>
        {
            if (playerBasedUI)
            {
                playerBasedUI.AttachTo(x);
            }

            onCreated?.Invoke(x);
        };

        base.CreateAddressable(prefab, callback);
    }

    public override UIElement Create(UIElement prefab)
    {
        // The element is parented under this canvas with worldPositionStays false and attached
        // when a PlayerBasedUI is assigned. It is then forced hidden, so the caller decides when
        // it shows.
        UIElement element = Instantiate(prefab, transform, false);
        if (playerBasedUI)
        {
            playerBasedUI.AttachTo(element);
        }

        element.ForceHide();
        return element;
    }

    /// <summary>
    /// Also unsubscribes from the input manager, which matters when the canvas is destroyed before
    /// any Rewired player arrived.
    /// </summary>
    private void OnDestroy()
    {
        UnhookLastActiveControllerChangedEvent();

        if (playerController)
        {
            PlayerControllerInputManager controllerInputManager = playerController.GetPlayerControllerInputManager();
            if (controllerInputManager)
            {
                controllerInputManager.onRewiredPlayerAssigned -= OnRewiredPlayerAssigned;
            }
        }
    }

    public override ControllerType GetActiveControllerType()
    {
        if (ReInput.isReady && player != null)
        {
            Controller controller = player.controllers.GetLastActiveController();
            if (controller != null)
            {
                return controller.type;
            }
        }

        // Returned when Rewired is not ready, no player is assigned yet, or the player has no last
        // active controller.
        return ControllerType.Custom;
    }

    public void SetMatch(GameplayCamera gameplayCamera)
    {
        CanvasScaler canvasScaler = GetComponent<CanvasScaler>();
        if (canvasScaler)
        {
            // CanvasScaler matches width at 0 and height at 1, so this picks one end and never a
            // blend.
            canvasScaler.matchWidthOrHeight = gameplayCamera.IsShouldMatchHeight() ? 1.0f : 0.0f;
        }
    }

    public void SetCursorVisible(bool bVisible)
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bVisible)
                {
                    inputManager.ShowCursor(this);
                }
                else
                {
                    inputManager.HideCursor(this);
                }
            }
        }
    }

    public void SetGameplayInputEnabled(bool bEnabled)
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bEnabled)
                {
                    inputManager.EnableGameplayInput(this);
                }
                else
                {
                    inputManager.DisableGameplayInput(this, true);
                }
            }
        }
    }

    /// <summary>
    /// Reads through playerBasedUI, so AssignPlayerBasedUI must have been called first.
    /// </summary>
    public override PlayerEventSystem GetPlayerEventSystem()
    {
        return playerBasedUI.GetPlayerEventSystem();
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public Rewired.Player GetRewiredPlayer()
    {
        return player;
    }
}
