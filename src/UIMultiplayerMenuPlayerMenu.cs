/*
 * A submenu for one player, showing their name and render-texture image with kick and back
 * buttons. Show stores the current UI selection and binds to the controller's onPlayerSpawned.
 * Hide restores that selection, unbinds and releases the character's render camera. While enabled
 * it listens for unassigned controllers and closes when its own player leaves. Kick calls
 * ServerKick and then hides.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIMultiplayerMenuPlayerMenu : UIElement
{
    [SerializeField] private TextMeshProUGUI playerNameText;
    [SerializeField] private Button kickButton;
    [SerializeField] private Button backButton;
    [SerializeField] private RawImage playerImage;

    private PlayerController playerController;
    private GameObject previousSelected;

    protected override void Awake()
    {
        base.Awake();

        if (kickButton)
        {
            kickButton.onClick.AddListener(OnKickButtonClicked);
        }

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<GameInstance>.Instance)
        {
            UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController += OnPlayerControllerDisconnected;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController -= OnPlayerControllerDisconnected;
        }
    }

    public void Show(PlayerController playerController)
    {
        // A second Show while already open is ignored, so the first player's binding and stored
        // selection are kept.
        if (IsShowing())
        {
            return;
        }

        previousSelected = GetSelected();
        Show();

        if (playerController)
        {
            // Removing before adding keeps one subscription even if this controller was already
            // bound.
            playerController.onPlayerSpawned -= OnPlayerSpawned;
        }

        this.playerController = playerController;

        if (playerController)
        {
            playerController.onPlayerSpawned += OnPlayerSpawned;
            OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
        }

        if (playerNameText)
        {
            playerNameText.text = playerController.GetPlayerName();
        }
    }

    public override void Hide()
    {
        base.Hide();

        // Returns focus to whatever was selected when Show ran.
        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }

        if (playerController)
        {
            playerController.onPlayerSpawned -= OnPlayerSpawned;
            // Pairs the Show(this) that OnPlayerSpawned made with a Hide(this) on the current
            // character's camera.
            OnPlayerDestroy(playerController, playerController.GetPlayerCharacter());
            playerController = null;
        }
    }

    private void OnBackButtonClicked()
    {
        Hide();
    }

    private void OnKickButtonClicked()
    {
        if (playerController)
        {
            playerController.ServerKick();
        }

        // Runs even with no controller, so the kick button always closes the menu.
        Hide();
    }


    /// <summary>
    /// Points the image at the camera's texture and registers this menu with the camera through
    /// Show(this); OnPlayerRenderTextureCameraHide is the matching release.
    /// </summary>
    private void OnPlayerRenderTextureCameraShow(PlayerRenderTextureCamera textureCamera)
    {
        if (textureCamera)
        {
            if (playerImage)
            {
                playerImage.texture = textureCamera.GetRenderTexture();
            }

            textureCamera.Show(this);
        }
    }

    private void OnPlayerRenderTextureCameraHide(PlayerRenderTextureCamera textureCamera)
    {
        if (textureCamera)
        {
            textureCamera.Hide(this);
        }
    }

    private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }

        PlayerRenderTextureCamera renderTextureCamera = playerCharacter.GetPlayerRenderTextureCamera();
        if (renderTextureCamera)
        {
            OnPlayerRenderTextureCameraShow(renderTextureCamera);
        }
    }

    private void OnPlayerDestroy(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }

        PlayerRenderTextureCamera renderTextureCamera = playerCharacter.GetPlayerRenderTextureCamera();
        if (renderTextureCamera)
        {
            OnPlayerRenderTextureCameraHide(renderTextureCamera);
        }
    }

    private void OnPlayerControllerDisconnected(PlayerController playerController)
    {
        // Compared by reference, so a different player leaving keeps the menu open.
        if (this.playerController == playerController)
        {
            Hide();
        }
    }
}
