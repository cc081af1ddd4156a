/*
 * Runs the multiplayer menu. A row of slot buttons mirrors the GameInstance's connected player
 * controllers, and slots past the server's max player count are hidden. It also has a friends-only
 * toggle that only the server sees, an invite button and a per-player submenu. Show(UIElement)
 * hides the caller and remembers it, so Hide can show it again; showing pauses input and hiding
 * resumes it. The slots are rebuilt when the menu opens and whenever GameInstance assigns or
 * unassigns a player controller, listened for while this component is enabled.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.UI;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateNewIfNotExists, true, "Prefabs/UI/MultiplayerMenu-Canvas", false, true)]
public class UIMultiplayerMenuCanvas : UICanvas
{
    [SerializeField] private UIMultiplayerMenuPlayerButton[] playerButtons;
    [SerializeField] private Button backButton;
    [SerializeField] private UIButtonCheckbox friendsOnlyButton;
    [SerializeField] private Button inviteButton;
    [SerializeField] private Transform friendsOnlyTransform;
    [SerializeField] private UIMultiplayerMenuPlayerMenu playerMenu;

    /// <summary>
    /// Set by Show(UIElement) and shown again by Hide. Hide does not clear it, so every later Hide
    /// shows it again until another Show(UIElement) replaces it.
    /// </summary>
    private UIElement previousShowing;

    protected override void Awake()
    {
        base.Awake();

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }

        if (friendsOnlyButton)
        {
            friendsOnlyButton.onCheckboxUpdated += OnFriendsOnlyUpdated;
        }

        if (inviteButton)
        {
            inviteButton.onClick.AddListener(OnInviteButtonClicked);
        }

        if (playerButtons != null)
        {
            foreach (UIMultiplayerMenuPlayerButton playerButton in playerButtons)
            {
                if (playerButton)
                {
                    playerButton.onPlayerButtonClicked += OnPlayerButtonClicked;
                }
            }
        }

        if (playerMenu)
        {
            playerMenu.ForceHide();
        }

        // The canvas and its player menu start hidden, so the menu appears only through Show.
        ForceHide();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<GameInstance>.Instance)
        {
            UnitySingleton<GameInstance>.Instance.onAssignedPlayerController += OnPlayerControllerChanged;
            // Both events go to one handler that rebuilds every slot, not just the one that
            // changed.
            UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController += OnPlayerControllerChanged;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.onAssignedPlayerController -= OnPlayerControllerChanged;
            UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController -= OnPlayerControllerChanged;
        }
    }

    private void OnPlayerControllerChanged(PlayerController playerController)
    {
        UpdateButtons();
    }

    /// <summary>
    /// Example with 4 buttons, 2 controllers and maxPlayers 3: slots 0-1 get the controllers, slots
    /// 2-3 get Set(null), then slots 0-2 are activated and slot 3 deactivated. i carries over from
    /// the first loop, so the second loop clears only the slots left unfilled.
    /// </summary>
    private void UpdateButtons()
    {
        if (playerButtons == null)
        {
            return;
        }

        System.Collections.Generic.List<PlayerController> connectedPlayerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
        // The smaller of the two counts keeps both index reads in range.
        int iPlayerControllersCount = playerButtons.Length < connectedPlayerControllers.Count ? playerButtons.Length : connectedPlayerControllers.Count;
        int i = 0;
        for (; i < iPlayerControllersCount; i++)
        {
            PlayerController playerController = connectedPlayerControllers[i];
            UIMultiplayerMenuPlayerButton playerButton = playerButtons[i];

            // A null button or controller leaves that slot as it was rather than clearing it.
            if (playerButton && playerController)
            {
                playerButton.Set(playerController);
            }
        }

        for (; i < playerButtons.Length; i++)
        {
            UIMultiplayerMenuPlayerButton playerButton = playerButtons[i];

            if (playerButton)
            {
                playerButton.Set(null);
            }
        }


        // Visibility follows server capacity, not the connected count, so empty slots up to the
        // cap stay visible with their no-player button, which opens the invite overlay.
        int iMaxPlayers = HawkNetworkManager.DefaultInstance.GetServerInformation().maxPlayers;
        int iMaxPlayerButtons = playerButtons.Length > iMaxPlayers ? iMaxPlayers : playerButtons.Length;

        for (int j = 0; j < iMaxPlayerButtons; j++)
        {
            if (playerButtons[j])
            {
                playerButtons[j].gameObject.SetActive(true);
            }
        }

        for (int j = iMaxPlayerButtons; j < playerButtons.Length; j++)
        {
            if (playerButtons[j])
            {
                playerButtons[j].gameObject.SetActive(false);
            }
        }
    }

    public void Show(UIElement previousShowing)
    {
        this.previousShowing = previousShowing;
        if (previousShowing)
        {
            previousShowing.Hide();
        }

        UpdateButtons();

        bool bIsServer = HawkNetworkManager.DefaultInstance.IsServer();
        if (friendsOnlyButton)
        {
            SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
            if (optionsData != null)
            {
                // The checkbox is synced to the saved option each time the menu opens.
                friendsOnlyButton.SetChecked(optionsData.bOnlyFriends);
            }
        }

        if (friendsOnlyTransform)
        {
            friendsOnlyTransform.gameObject.SetActive(bIsServer);
        }

        Show();
    }

    /// <summary>
    /// The argument is not used; this behaves like Hide().
    /// </summary>
    public void Hide(UIElement previousShowing)
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();
        PauseInput();
    }

    public override void Hide()
    {
        base.Hide();
        ResumeInput();

        if (playerMenu)
        {
            playerMenu.Hide();
        }

        if (previousShowing)
        {
            previousShowing.Show();
        }
    }

    private void OnBackButtonClicked()
    {
        Hide();
    }

    /// <summary>
    /// Writes the choice into the in-memory options data and changes the session's public type;
    /// when no options data is loaded, neither happens.
    /// </summary>
    private void OnFriendsOnlyUpdated(bool bFriendsOnly)
    {
        SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
        if (optionsData != null)
        {
            optionsData.bOnlyFriends = bFriendsOnly;
            HawkNetworkManager.DefaultInstance.SetPublicType(bFriendsOnly ? HawkPublicType.FRIENDS : HawkPublicType.PUBLIC);
        }
    }

    private void OnInviteButtonClicked()
    {
        HawkNetworkManager.DefaultInstance.InviteOverlay();
    }

    private void OnPlayerButtonClicked(PlayerController playerController)
    {
        if (playerController && playerController.networkObject != null)
        {
            // && binds tighter than ||, so this reads (remote and networkObject.IsServer()) or
            // (local and splitscreen).
            if (!playerController.IsLocal() && playerController.networkObject.IsServer() || (playerController.IsLocal() && playerController.IsSplitscreenPlayer()))
            {
                if (playerMenu && playerController.GetPlayerCharacter())
                {
                    // Runs before playerMenu.Show, which stores the current selection and restores
                    // it when the player menu hides.
                    SetFirstSelected();
                    playerMenu.Show(playerController);
                }
            }
        }
    }
}
