/*
 * Shows and hides a pause menu canvas for one owning local player. ShowPauseMenu records the
 * owner, confirms pending keyboard input on the prompts canvas, sets button visibility for that
 * owner, and then calls Show. Show pauses input and remembers the current selection; Hide resumes
 * input and restores that selection. HidePauseMenu closes the menu only for its owner, or for any
 * caller when there is no owner, and also hides the options, controls, multiplayer and prompt
 * sub-canvases. Each frame, Update closes the menu when the owner presses the cancel action while
 * no sub-menu is open.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Empty subclass of UnitySingleton&lt;UIPauseMenuCanvas&gt;; it declares no members.
/// </summary>
public class UIPauseMenuCanvasInstance : UnitySingleton<UIPauseMenuCanvas>
{

}

[UnitySingletonAttribute(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.Local2, UnitySingletonAttribute.Type.Local4 }, true, "Prefabs/UI/PauseMenu-Canvas")]
public class UIPauseMenuCanvas : UICanvas
{
    [SerializeField] private GameObject respawnButton = null;
    [SerializeField] private GameObject exitButton = null;
    [SerializeField] private GameObject dropOutButton = null;
    [SerializeField] private GameObject mapButton = null;
    [SerializeField] private GameObject multiplayerMenuButton = null;

    // The owner of the open menu. It is null when the menu was shown without a controller or after
    // HidePauseMenu.
    private PlayerController playerController = null;
    // Captured in Show, then restored and cleared in Hide.
    private GameObject previousSelected = null;
    // Rewired action polled in Update to close the menu.
    private static string Rewired_CancelActionName = "UICancel";

    protected override void Awake()
    {
        base.Awake();

        canvasGroup = GetComponent<CanvasGroup>();
        // Starts the menu hidden. previousSelected is still null here, so no selection is
        // restored.
        Hide();
    }

    public void ShowPauseMenu(PlayerController playerController = null)
    {
        // This is assigned even when null, which makes the menu ownerless so that any
        // HidePauseMenu call can close it.
        this.playerController = playerController;

        UIPromptsCanvas promptCanvas = UnitySingleton<UIPromptsCanvas>.Instance;
        if (promptCanvas)
        {
            promptCanvas.ConfirmKeyboardInput();
        }

        // With no controller, the button states stay as they were last set.
        if (playerController)
        {
            // Local player 0 sees Exit and not Drop Out; any other local player, for example id 1,
            // sees Drop Out instead.
            if (playerController.GetLocalPlayerid() == 0)
            {
                if (exitButton)
                {
                    exitButton.SetActive(true);
                }
                if (dropOutButton)
                {
                    dropOutButton.SetActive(false);
                }
            }
            else
            {
                if (exitButton)
                {
                    exitButton.SetActive(false);
                }
                if (dropOutButton)
                {
                    dropOutButton.SetActive(true);
                }
            }

            if (mapButton)
            {
                // The map button shows only if the WobblyMap singleton exists and the interactor,
                // when there is one, is enabled. A missing interactor does not hide it.
                bool bNotEnabled = !UnitySingleton<WobblyMap>.Instance;
                PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
                if (interactor)
                {
                    bNotEnabled |= !interactor.IsInteractorEnabled();
                }
                mapButton.SetActive(!bNotEnabled);
            }

            if (respawnButton)
            {
                respawnButton.SetActive(playerController.IsAllowedToRespawn());
            }

            // The multiplayer menu button is hidden while networking is offline.
            bool bIsOffline = HawkNetworking.HawkNetworkManager.DefaultInstance.IsOffline();
            if (multiplayerMenuButton)
            {
                multiplayerMenuButton.SetActive(!bIsOffline);
            }
        }

        Show();
    }

    public void HidePauseMenu(PlayerController playerController = null)
    {
        // Ignores the request when an owner is set and a different controller asks, null included.
        // For example, a menu owned by P2 ignores calls from P1 or with null, while an ownerless
        // menu closes for any caller.
        if (this.playerController != playerController && this.playerController != null)
        {
            return;
        }

        this.playerController = null;
        UnitySingleton<UIOptionsCanvas>.Instance?.Hide(this);
        UnitySingleton<UIControlsCanvas>.Instance?.Hide(this);
        UnitySingleton<UIMultiplayerMenuCanvas>.Instance?.Hide(this);
        UnitySingleton<UIPromptsCanvas>.Instance?.HideGenericPrompt();
        UnitySingleton<UIPromptsCanvas>.Instance?.HideRespawnPrompt();
        Hide();
    }

    public void TogglePauseMenu(PlayerController playerController = null)
    {
        // IsShowingPauseMenu also counts open sub-menus, so toggling while options are open takes
        // the hide path.
        if (IsShowingPauseMenu())
        {
            HidePauseMenu(playerController);
            return;
        }

        ShowPauseMenu(playerController);
    }

    public override void Show()
    {
        base.Show();

        PauseInput();
        // The selection is read after base.Show, and Hide hands it back.
        previousSelected = GetSelected();
    }

    public override void Hide()
    {
        base.Hide();

        ResumeInput();
        // The selection is restored only if Show captured one; it is then cleared so a second Hide
        // leaves the selection alone.
        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }
    }

    public void OnResumeButtonClicked()
    {
        // This calls Hide directly rather than HidePauseMenu, so the owner stays recorded and the
        // sub-canvases are not told to hide.
        Hide();
    }

    public void OnControlsButtonClicked()
    {
        if (playerController)
        {
            UnitySingleton<UIControlsCanvas>.Instance?.Show(this, playerController);
        }
    }

    public void OnRespawnButtonClicked()
    {
        // The menu hides before respawning. The respawn system gets the first attempt, and
        // ClientRequestRespawn runs only when it is missing or returns false.
        Hide();

        if (!playerController)
        {
            return;
        }

        RespawnSystem respawnSystem = playerController.GetRespawnSystem();
        if (respawnSystem && respawnSystem.HandleRespawning(playerController, true))
        {
            return;
        }

        playerController.ClientRequestRespawn();
    }

    public void OnMultiplayerMenuButtonClicked()
    {
        UnitySingleton<UIMultiplayerMenuCanvas>.Instance?.Show(this);
    }

    public void OnMapButtonClicked()
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedMapCanvas map = playerBasedUI.GetMapCanvas();
                if (map)
                {
                    map.Show();
                }
            }
        }

        // The map is shown before the pause menu hides, and the menu hides even when no map is
        // found.
        Hide();
    }

    public void OnOptionsButtonClicked()
    {
        UnitySingleton<UIOptionsCanvas>.Instance?.Show(this);
    }

    public void OnExitToMainMenuButtonClicked()
    {
        // The steps run in order: save, then disconnect, then load the main menu scene.
        SaveGameManager.Instance.SaveAll();
        WobblyNetworkManager.Instance?.Disconnect();
        UnitySingleton<GameInstance>.Instance?.Load(LoadScene.MainMenu);
    }

    public void OnDropoutButtonClicked()
    {
        // The menu hides first, then the stored owner is dropped out through LocalPlayerManager.
        Hide();
        if (playerController)
        {
            UnitySingleton<LocalPlayerManager>.Instance.ClientRequestLocalPlayerDropout(playerController);
        }
    }

    private void Update()
    {
        bool bIsShowing = IsShowing();
        bool bIsShowingSubPauseMenu = IsShowingSubPauseMenu();

        // Show
        if (bIsShowing && !bIsShowingSubPauseMenu && playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                // GetButtonDown is true only on the frame of the press, so one press closes the
                // menu once.
                bool bClosePressed = inputManager.GetRewiredPlayer().GetButtonDown(Rewired_CancelActionName);
                if (bClosePressed)
                {
                    HidePauseMenu(playerController);
                }
            }
        }
    }

    public bool IsShowingPauseMenu()
    {
        // The non-short-circuit | always evaluates both sides.
        return IsShowing() | IsShowingSubPauseMenu();
    }

    public bool IsShowingSubPauseMenu()
    {
        bool bControlsShow = false;

        // The | operator evaluates every operand, so each singleton's IsShowing state is queried
        // on every call.
        return bControlsShow
            | UnitySingleton<UIOptionsCanvas>.Instance.IsShowing()
            | UnitySingleton<UIControlsCanvas>.Instance.IsShowing()
            | UnitySingleton<UIMultiplayerMenuCanvas>.Instance.IsShowing()
            | UnitySingleton<UIPromptsCanvas>.Instance.IsShowingGeneric()
            | UnitySingleton<UIPromptsCanvas>.Instance.IsShowingRespawnPrompt();
    }
}
