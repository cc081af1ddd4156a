/*
 * Runs a clothing session for a local player who enters this object through
 * ActionEnterExitInteract. Entering builds a camera under the camera focus that renders the
 * character into a portrait texture, orbits it around the seat each frame and opens the wardrobe
 * UI. The UI calls TryOn to preview pieces, SetTargetRotationValue to turn the view, and Apply or
 * Back to finish. Apply sends the previewed clothes, Back and leaving restore the stored ones, and
 * both end in StopCustomize, which tears down camera, texture and UI.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class Wardrobe : StaticObject
{
    /// <summary>
    /// Portrait texture size for the character preview, 720 by 1280, with a 24-bit depth buffer.
    /// </summary>
    const int RenderTexture_Width = 720;
    const int RenderTexture_Height = 1280;
    const int RenderTexture_Depth = 24;

    ActionEnterExitInteract actionEnterExitInteract;
    WobblyOnlyShowCharacterCamera playerTargetCamera;
    RenderTexture playerRenderTexture;

    /// <summary>
    /// Offset from the driver's seat to the camera focus, taken once in Awake; RotateCoroutine
    /// rotates it about the world up axis to orbit the seat.
    /// </summary>
    Vector3 cameraOffset;

    /// <summary>
    /// Current and requested orbit angles in degrees; the coroutine eases the first toward the
    /// second.
    /// </summary>
    float rotationValue = 0.0f;
    float targetRotationValue = 0.0f;

    Coroutine rotateCoroutine;

    protected override void Awake()
    {
        base.Awake();
        actionEnterExitInteract = GetComponent<ActionEnterExitInteract>();
        actionEnterExitInteract.onDriverChanged += OnDriverChanged;
        // Requires the camera focus and seat to exist at Awake; because the offset is computed
        // once, later moves of either are not reflected.
        cameraOffset = actionEnterExitInteract.GetCameraFocus().transform.position - actionEnterExitInteract.GetDriversSeat().transform.position;
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (playerRenderTexture)
        {
            playerRenderTexture.Release();
        }
    }

    /// <summary>
    /// Only local players are handled, so remote drivers create no camera or UI here; the previous
    /// driver is discarded before the new one starts.
    /// </summary>
    void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (previousDriver && previousDriver.IsLocal())
        {
            Discard(previousDriver);
        }

        if (currentDriver && currentDriver.IsLocal())
        {
            StartCustomize(currentDriver);
        }
    }

    void StartCustomize(PlayerController playerController)
    {
        // Each session starts at the original offset, and a running orbit coroutine is replaced
        // rather than doubled.
        rotationValue = 0;
        targetRotationValue = 0;

        if (rotateCoroutine != null)
        {
            StopCoroutine(rotateCoroutine);
        }
        rotateCoroutine = StartCoroutine(RotateCoroutine());

        // The camera and its texture are built only when none exists; StopCustomize destroys them,
        // so a session after a stop builds fresh ones.
        if (!playerTargetCamera)
        {
            CameraFocus cameraFocus = actionEnterExitInteract.GetCameraFocus();
            if (cameraFocus)
            {
                var cameraObject = new GameObject("CameraObject");
                cameraObject.transform.parent = cameraFocus.transform;
                cameraObject.transform.localPosition = Vector3.zero;
                cameraObject.transform.localRotation = Quaternion.identity;

                cameraFocus.SetUsingCharacterCutoff(false);

                playerTargetCamera = cameraObject.gameObject.AddComponent<WobblyOnlyShowCharacterCamera>();
                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    playerTargetCamera.Assign(playerCharacter.GetPlayerCharacterCustomize());
                }

                Camera wobblyOnlyShowCharacterCamera = playerTargetCamera.GetCamera();
                if (wobblyOnlyShowCharacterCamera)
                {
                    wobblyOnlyShowCharacterCamera.clearFlags = CameraClearFlags.SolidColor;

                    // An earlier texture is released before a new one replaces it, so its GPU
                    // memory is not held.
                    if (playerRenderTexture)
                    {
                        playerRenderTexture.Release();
                    }
                    playerRenderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth, RenderTextureFormat.ARGB32);
                    wobblyOnlyShowCharacterCamera.targetTexture = playerRenderTexture;
                }
            }
        }

        // Set the uI
        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uigameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uigameplayCanvas)
            {
                uigameplayCanvas.ShowWardrobe(this);
            }
        }
    }

    /// <summary>
    /// Shared end of a session for Apply and Discard.
    /// </summary>
    void StopCustomize(PlayerController playerController)
    {
        if (rotateCoroutine != null)
        {
            StopCoroutine(rotateCoroutine);
        }

        if (playerTargetCamera)
        {
            Destroy(playerTargetCamera.gameObject);
            if (playerRenderTexture)
            {
                playerRenderTexture.Release();
                playerRenderTexture = null;
            }
        }

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uigameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uigameplayCanvas)
            {
                uigameplayCanvas.HideWardrobe();
            }
        }

        // Force exit
        if (GetDriverController() == playerController)
        {
            actionEnterExitInteract?.RequestExit(playerController);
        }
    }

    /// <summary>
    /// Runs every frame until StopCustomize or a new session stops it.
    /// </summary>
    IEnumerator RotateCoroutine()
    {
        while (true)
        {
            yield return null;

            WobblyOnlyShowCharacterCamera targetCamera = playerTargetCamera;
            if (targetCamera)
            {
                PlayerSeat playerSeat = actionEnterExitInteract.GetDriversSeat();
                if (playerSeat)
                {
                    // Orbit position is the seat plus the rotated offset, e.g. an offset of (0, 1,
                    // 2) at 90 degrees becomes (2, 1, 0).
                    targetCamera.transform.position = playerSeat.transform.position + Quaternion.AngleAxis(rotationValue, Vector3.up) * cameraOffset;

                    PlayerController driver = actionEnterExitInteract.GetDriverController();
                    if (driver)
                    {
                        PlayerCharacter playerCharacter = driver.GetPlayerCharacter();
                        if (playerCharacter)
                        {
                            PlayerBody playerBody = playerCharacter.GetPlayerBody();
                            if (playerBody)
                            {
                                targetCamera.transform.LookAt(playerBody.GetHead().transform);
                            }
                        }
                    }
                }
            }

            // LerpAngle takes the shortest way round, and the step scales with frame time: at 60
            // fps the factor is about 0.083, so moving from 0 toward 90 covers about 7.5 degrees
            // in the first frame.
            rotationValue = Mathf.LerpAngle(rotationValue, targetRotationValue, Time.deltaTime * 5);
        }
    }

    /// <summary>
    /// Commits the previewed outfit by sending the customize component's clothes data, then ends
    /// the session; with no driver nothing happens.
    /// </summary>
    public void Apply()
    {
        PlayerController playerController = GetDriverController();
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize playerCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (playerCustomize)
                {
                    playerController.ClientUpdateClothes(playerCustomize.GetClothesData());
                }
            }

            StopCustomize(playerController);
        }
    }

    /// <summary>
    /// Reverts previewed pieces to the clothes stored in persistent data, then ends the session; if
    /// a lookup on the way is missing, the session still ends as long as the controller exists.
    /// </summary>
    void Discard(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize playerCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (playerCustomize)
                {
                    SavePlayerPersistentData savePlayerPersistentData = playerController.GetPlayerPersistentData();
                    if (savePlayerPersistentData != null)
                    {
                        playerCustomize.SetClothesData(savePlayerPersistentData.CurrentClothes);
                    }
                }
            }

            StopCustomize(playerController);
        }
    }

    public void Back()
    {
        Discard(GetDriverController());
    }

    /// <summary>
    /// Previews one piece on the driver's character using the unlocker's data for it; nothing is
    /// sent until Apply.
    /// </summary>
    public void TryOn(ClothingPiece clothingPiece)
    {
        PlayerController playerController = GetDriverController();
        if (playerController)
        {
            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
                    if (customize)
                    {
                        customize.SetClothingPiece(clothingPiece.GetClothingSelectionType(), clothingPiece, playerControllerUnlocker.GetClothingData(clothingPiece));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Filters every clothing piece of the given type down to those the player has unlocked,
    /// keeping the manager's order; returns an empty list, never null, when the controller,
    /// unlocker or clothing array is missing.
    /// </summary>
    public List<ClothingPiece> GetUnlockClothingPrefabs(PlayerController playerController, ClothingSelectionType selectionType)
    {
        List<ClothingPiece> unlockedPieces = new List<ClothingPiece>();

        if (playerController)
        {
            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                ClothingPiece[] allPieces = UnitySingleton<ClothingManager>.Instance.GetAllClothes(selectionType);
                if (allPieces != null)
                {
                    for (int i = 0; i < allPieces.Length; ++i)
                    {
                        if (playerControllerUnlocker.IsClothingUnlocked(allPieces[i]))
                        {
                            unlockedPieces.Add(allPieces[i]);
                        }
                    }
                }
            }
        }

        return unlockedPieces;
    }

    /// <summary>
    /// Only sets the goal; RotateCoroutine eases toward it.
    /// </summary>
    public void SetTargetRotationValue(float targetRotationValue)
    {
        this.targetRotationValue = targetRotationValue;
    }

    public float GetTargetRotationValue()
    {
        return targetRotationValue;
    }

    public PlayerController GetDriverController()
    {
        return actionEnterExitInteract != null ? actionEnterExitInteract.GetDriverController() : null;
    }

    public RenderTexture GetPlayerRenderTexture()
    {
        return playerRenderTexture;
    }
}
