/*
 * Networked free camera tied to a player's controller. Its companion FreeCameraMovement reads
 * GetGameplayCamera to follow that player's view. On the owning machine, the screenshot button
 * takes a screenshot and plays a sound, but only while the cursor is hidden. The hideOnOwner
 * object follows the options data. With bShowDroneCam on, it is visible only to players who don't
 * own this camera; otherwise it is hidden for everyone. The settings are re-applied at network
 * start, when settings change while the component is enabled, and once more on disable.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using Steamworks.Data;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(FreeCameraMovement))]
public class FreeCamera : HawkNetworkBehaviour
{
    private PlayerController playerController;

    private FreeCameraMovement freeCameraMovement;

    private CameraFocusFree cameraFocusFree;

    [SerializeField] private GameObject hideOnOwner;

    [SerializeField, EventRef] private string screenshotSound = "event:/UI/UI_ScreenshotCamera";

    protected override void Awake()
    {
        base.Awake();
        freeCameraMovement = GetComponent<FreeCameraMovement>();
        cameraFocusFree = GetComponent<CameraFocusFree>();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Ownership can only be checked once networkObject is set, so visibility is applied again
        // here. Before network start, hideOnOwner resolves to hidden.
        OnApplySettings();
    }

    private void OnEnable()
    {
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    private void OnDisable()
    {
        // Runs the settings logic one last time before unsubscribing, so hideOnOwner reflects the
        // current options when the component is disabled.
        OnApplySettings();

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    public void AssignPlayerController(PlayerController playerController)
    {
        this.playerController = playerController;
    }

    private void Update()
    {
        if (networkObject == null)
        {
            return;
        }

        // Only the owning instance with an assigned controller reads input, so remote copies never
        // take screenshots.
        if (networkObject.IsOwner() && playerController)
        {
            PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
            if (playerControllerInputManager)
            {
                // Screenshots are skipped while the cursor is shown.
                if (!playerControllerInputManager.IsCursorShowEnabled())
                {
                    Rewired.Player player = playerControllerInputManager.GetRewiredPlayer();
                    if (player != null)
                    {
                        if (player.GetButtonDown("FreeCameraScreenshot"))
                        {
                            ToolScreenshot.Screenshot(2);
                            RuntimeManager.PlayOneShot(screenshotSound);
                        }
                    }
                }
            }
        }
    }

    private void OnApplySettings()
    {
        SaveGameManager saveGameManager = SaveGameManager.Instance;
        if (saveGameManager)
        {
            SaveOptionsData saveOptionsData = saveGameManager.GetOptionsData();
            if (saveOptionsData != null && hideOnOwner)
            {
                if (saveOptionsData.bShowDroneCam)
                {
                    // The owner never sees its own marker. If networkObject is still null, the
                    // marker also stays hidden.
                    hideOnOwner.SetActive(networkObject != null && !networkObject.IsOwner());
                }
                else
                {
                    hideOnOwner.SetActive(false);
                }
            }
        }
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public GameplayCamera GetGameplayCamera()
    {
        // Returns null until AssignPlayerController has supplied a controller.
        if (!playerController)
        {
            return null;
        }

        return playerController.GetGameplayCamera();
    }
}
