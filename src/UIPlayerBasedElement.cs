/*
 * Gives a single UI element the same per-player binding as the player-based canvas. On Awake it
 * caches its nearest ancestor player canvas. A PlayerBasedUI and PlayerController are then
 * assigned from outside, and the Rewired player is taken from the controller's input manager,
 * either immediately or through its onRewiredPlayerAssigned event. After that,
 * last-active-controller changes on that player reach the base handler. Children it creates are
 * attached to the PlayerBasedUI, and cursor, gameplay and camera input toggles go to the player's
 * input manager with this element passed in.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using Rewired.Integration.UnityUI;
using UnityEngine.AddressableAssets;

public class UIPlayerBasedElement : UIElement, IUIPlayerBased
{
    protected PlayerBasedUI playerBasedUI = null;
    /// <summary>
    /// Found in Awake by searching up the hierarchy; it stays null if the element is not placed
    /// under a player-based canvas.
    /// </summary>
    protected UIPlayerBasedCanvas parentCanvasUI = null;
    protected PlayerController playerController = null;
    /// <summary>
    /// Set once by OnRewiredPlayerAssigned; until then hooks, unhooks and GetActiveControllerType
    /// treat the element as having no player.
    /// </summary>
    private Rewired.Player player = null;

    protected override void Awake()
    {
        base.Awake();

        parentCanvasUI = GetComponentInParent<UIPlayerBasedCanvas>();
    }

    public void AssignPlayerBasedUI(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    /// <summary>
    /// playerController must not be null, since its input manager is read unchecked. The player is
    /// applied at once if the manager already has one; otherwise the handler subscribes and later
    /// unsubscribes itself.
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
    /// A second assignment logs an error and keeps the first player. Removing the subscription
    /// makes this run once, and unhooking before hooking prevents a double registration on the same
    /// player.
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
    /// Drops the player argument so Rewired's delegate can feed the base handler, which only takes
    /// the controller.
    /// </summary>
    private void OnLastActiveControllerChanged(Rewired.Player player, Controller controller)
    {
        OnLastActiveControllerChanged(controller);
    }

    /// <summary>
    /// Unhooks the controller delegate, and also removes the pending event subscription in case no
    /// player was ever assigned before destruction.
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

    /// <summary>
    /// The wrapper attaches the loaded element to the PlayerBasedUI before the caller's callback,
    /// which may be null, runs.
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
        // Instantiated under this element with local coordinates kept, attached when a
        // PlayerBasedUI exists, and forced hidden until the caller shows it.
        UIElement element = Instantiate(prefab, transform, false);
        if (playerBasedUI)
        {
            playerBasedUI.AttachTo(element);
        }

        element.ForceHide();
        return element;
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

        // Fallback when Rewired is not ready, no player is assigned, or the player has no last
        // active controller.
        return ControllerType.Custom;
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
    /// Routes the same way as the gameplay toggle, but for camera input. With no controller or
    /// input manager yet, the call does nothing.
    /// </summary>
    public void SetGameplayCameraInputEnabled(bool bEnabled)
    {
        PlayerController playerController = GetPlayerController();
        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                if (bEnabled)
                {
                    inputManager.EnableGameplayCameraInput(this);
                }
                else
                {
                    inputManager.DisableGameplayCameraInput(this);
                }
            }
        }
    }

    public UIPlayerBasedCanvas GetParentPlayerBasedCanvas()
    {
        return parentCanvasUI;
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    /// <summary>
    /// Requires AssignPlayerBasedUI to have run, since playerBasedUI is dereferenced directly.
    /// </summary>
    public override PlayerEventSystem GetPlayerEventSystem()
    {
        return playerBasedUI.GetPlayerEventSystem();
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
