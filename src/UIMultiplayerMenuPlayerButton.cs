/*
 * Shows one multiplayer slot. With a player controller it shows the player button and the
 * character's render texture; without one it shows the no-player button, which opens the invite
 * overlay. It follows the assigned controller's onPlayerSpawned so the image updates when a new
 * character spawns. A click raises onPlayerButtonClicked with that controller.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIMultiplayerMenuPlayerButton : UIElement
{
    [SerializeField] private Button noPlayerButton;
    [SerializeField] private Button playerButton;
    [SerializeField] private RawImage playerRenderImage;

    public System.Action<PlayerController> onPlayerButtonClicked;

    private PlayerController playerController;


    /// <summary>
    /// The camera that currently has Show(this) from this slot; it gets Hide(this) before another
    /// is shown, so show and hide calls to each camera stay paired.
    /// </summary>
    private PlayerRenderTextureCamera previousRenderTextureCamera;

    protected override void Awake()
    {
        base.Awake();

        if (noPlayerButton)
        {
            noPlayerButton.onClick.AddListener(NoPlayerButtonClicked);
        }

        if (playerButton)
        {
            playerButton.onClick.AddListener(OnPlayerButtonClicked);
        }
    }

    public void Set(PlayerController playerController)
    {
        // If any reference is missing the slot stays as it was and does not subscribe to the new
        // controller.
        if (!noPlayerButton || !playerButton || !playerRenderImage)
        {
            return;
        }

        // Unsubscribe from the old controller first, so its later spawns no longer change this
        // slot.
        if (this.playerController)
        {
            this.playerController.onPlayerSpawned -= OnPlayerSpawned;
        }

        this.playerController = playerController;

        if (this.playerController)
        {
            this.playerController.onPlayerSpawned += OnPlayerSpawned;
        }

        if (playerController)
        {
            noPlayerButton.gameObject.SetActive(false);
            playerButton.gameObject.SetActive(true);
            // Applies the current character now. If none has spawned yet, OnPlayerSpawned returns
            // early and the image keeps its old texture until the spawn event fires.
            OnPlayerSpawned(playerController, playerController.GetPlayerCharacter());
        }
        else
        {
            noPlayerButton.gameObject.SetActive(true);
            playerButton.gameObject.SetActive(false);
            SetPlayerRenderImage(null);
        }
    }

    private void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }

        PlayerRenderTextureCamera renderTextureCamera = playerCharacter.GetPlayerRenderTextureCamera();
        SetPlayerRenderImage(renderTextureCamera);
    }

    private void SetPlayerRenderImage(PlayerRenderTextureCamera textureCamera)
    {
        if (previousRenderTextureCamera)
        {
            previousRenderTextureCamera.Hide(this);
        }

        previousRenderTextureCamera = textureCamera;

        if (previousRenderTextureCamera)
        {
            previousRenderTextureCamera.Show(this);
        }

        if (previousRenderTextureCamera)
        {
            playerRenderImage.texture = previousRenderTextureCamera.GetRenderTexture();
        }
        else
        {
            playerRenderImage.texture = null;
        }
    }

    private void OnPlayerButtonClicked()
    {
        if (playerController)
        {
            onPlayerButtonClicked?.Invoke(playerController);
        }
    }

    private void NoPlayerButtonClicked()
    {
        HawkNetworking.HawkNetworkManager.DefaultInstance.InviteOverlay();
    }
}
