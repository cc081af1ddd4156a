/*
 * Runs a dye booth for one local player at a time. When a local player becomes the driver of the
 * attached enter/exit interaction, StartDye builds a preview camera rendering into a portrait
 * texture, starts a coroutine orbiting it around the seat, and opens the dye canvas. While the
 * player is inside, the canvas picks a slot with SetSelectedClothes and recolors or defaults that
 * piece on the character. Buy charges the fixed cost, sends the clothes to the controller and
 * requests exit. When the driver changes, StopDye tears down the camera, texture and coroutine,
 * hides the canvas and reloads the clothes from saved data.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class DyeShop : HawkNetworkBehaviour
{
    /// <summary>
    /// Flat price of a dye purchase, whatever was recolored.
    /// </summary>
    [SerializeField]
    private int cost = 20;

    // State
    private ActionEnterExitInteract actionInteract;
    /// <summary>
    /// Only one preview camera may exist; StartDye refuses to start while this is set, and StopDye
    /// clears it.
    /// </summary>
    private WobblyOnlyShowCharacterCamera playerTargetCamera;
    private RenderTexture playerRenderTexture;
    /// <summary>
    /// Current and wanted orbit angles in degrees; the coroutine eases the first toward the second.
    /// </summary>
    private float rotationValue;
    private float targetRotationValue;
    private Coroutine rotateCoroutine;
    private Vector3 cameraOffset;

    private const int RenderTexture_Width = 720;
    private const int RenderTexture_Height = 1280;
    private const int RenderTexture_Depth = 24;

    /// <summary>
    /// Slot that the color getters and setters act on; it stays Hat until the canvas picks another.
    /// </summary>
    private ClothingSelectionType selectedClothing = ClothingSelectionType.Hat;

    /// <summary>
    /// Awake expects the interaction to have both a camera focus and a drivers seat, because the
    /// offset below reads them with no null check.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        actionInteract = GetComponent<ActionEnterExitInteract>();
        actionInteract.onDriverChanged += OnDriverChanged;

        // Vector from seat to focus, which RotateCoroutine turns around the seat each frame.
        cameraOffset = (actionInteract.GetCameraFocus().transform.position - actionInteract.GetDriversSeat().transform.position);
    }

    private void StartDye(PlayerController playerController)
    {
        if(!playerController || playerController.IsLocal() == false)
        {
            return;
        }
        if(playerTargetCamera)
        {
            Debug.LogError("You can only have one active player target camera");
            return;
        }
        // Any earlier coroutine is stopped, so only one ever moves the camera.
        if (rotateCoroutine != null)
        {
            StopCoroutine(rotateCoroutine);
        }
        // The coroutine yields before its first step, so the camera created below is in place when
        // it first runs.
        rotateCoroutine = StartCoroutine(RotateCoroutine());

        if (actionInteract)
        {
            CameraFocus cameraFocus = actionInteract.GetCameraFocus();
            if(cameraFocus)
            {
                cameraFocus.SetUsingCharacterCutoff(false);

                GameObject targetCameraObject = new GameObject("Target Camera");
                if(targetCameraObject)
                {
                    targetCameraObject.transform.parent = cameraFocus.transform;
                    targetCameraObject.transform.localPosition = Vector3.zero;
                    targetCameraObject.transform.localRotation = Quaternion.identity;
                    playerTargetCamera = targetCameraObject.AddComponent<WobblyOnlyShowCharacterCamera>();
                }

                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    playerTargetCamera.Assign(playerCharacter.GetPlayerCharacterCustomize());
                }

                Camera camera = playerTargetCamera.GetCamera();
                if (camera)
                {
                    camera.clearFlags = CameraClearFlags.SolidColor;

                    // A texture left from an earlier session is released before being replaced.
                    if (playerRenderTexture)
                    {
                        playerRenderTexture.Release();
                    }
                    playerRenderTexture = new RenderTexture(RenderTexture_Width, RenderTexture_Height, RenderTexture_Depth, RenderTextureFormat.ARGB32);
                    camera.targetTexture = playerRenderTexture;
                }
            }
        }

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayShopCanvas shopCanvas = gameplayCanvas.GetShopCanvas();
                if (shopCanvas)
                {
                    shopCanvas.ShowDyeCanvas(this);
                }
            }
        }
    }

    /// <summary>
    /// Tears down the session and always ends with DiscardDye, so the character goes back to the
    /// clothes held in persistent data.
    /// </summary>
    private void StopDye(PlayerController playerController)
    {
        if (!playerController || playerController.IsLocal() == false)
        {
            return;
        }

        if (rotateCoroutine != null)
        {
            StopCoroutine(rotateCoroutine);
        }
        
        if (playerTargetCamera)
        {
            Destroy(playerTargetCamera.gameObject);
            playerTargetCamera = null;
            
            // The texture is only released together with the camera; otherwise the next StartDye
            // releases it before making a new one.
            if (playerRenderTexture)
            {
                playerRenderTexture.Release();
                playerRenderTexture = null;
            }
        }

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayShopCanvas shopCanvas = gameplayCanvas.GetShopCanvas();
                if (shopCanvas)
                {
                    shopCanvas.HideDyeCanvas(this);
                }
            }
        }

        DiscardDye(playerController);
    }

    /// <summary>
    /// Sends the character's current clothes data, including any new colors, to the controller.
    /// </summary>
    private void ApplyDye(PlayerController playerController)
    {
        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                playerController.ClientUpdateClothes(characterCustomize.GetClothesData());
            }
        }
    }

    private void DiscardDye(PlayerController playerController)
    {
        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                SavePlayerPersistentData persistentData = playerController.GetPlayerPersistentData();
                if (persistentData != null)
                {
                    characterCustomize.SetClothesData(persistentData.CurrentClothes);
                }
            }
        }
    }

    /// <summary>
    /// Charges cost only when the player can afford it or it is 0; when money is short, nothing
    /// happens. Example: cost 20 with money 15 gives -5 and fails, while money 20 gives 0 and
    /// succeeds.
    /// </summary>
    public void Buy(PlayerController playerController)
    {
        if (!playerController || playerController.IsLocal() == false)
        {
            return;
        }

        PlayerControllerEmployment controllerEmployment = playerController.GetPlayerControllerEmployment();
        if(controllerEmployment)
        {
            int currentMoney = controllerEmployment.GetLocalMoney();
            if ((cost == 0) || (currentMoney - cost >= 0))
            {
                controllerEmployment.UpdateMoney(-cost);
                // ApplyDye sends the clothes before the exit request, since StopDye, run once this
                // player stops being the driver, reloads the clothes from persistent data.
                ApplyDye(playerController);
                if(actionInteract)
                {
                    actionInteract.RequestExit(playerController);
                }
            }
        }   
    }

    /// <summary>
    /// Leaves without paying; once the driver changes, OnDriverChanged runs StopDye, which reverts
    /// the colors.
    /// </summary>
    public void CancelDyeShop(PlayerController playerController)
    {
        if (!playerController || playerController.IsLocal() == false)
        {
            return;
        }

        if (actionInteract)
        {
            actionInteract.RequestExit(playerController);
        }
    }

    private IEnumerator RotateCoroutine()
    {
        while (true)
        {
            yield return null;

            WobblyOnlyShowCharacterCamera playerCamera = playerTargetCamera;
            if (playerCamera)
            {
                PlayerSeat driverSeat = actionInteract.GetDriversSeat();
                if (driverSeat)
                {
                    playerCamera.transform.position = driverSeat.transform.position + Quaternion.AngleAxis(rotationValue, Vector3.up) * cameraOffset;

                    PlayerController playerController = actionInteract.GetDriverController();
                    if (playerController)
                    {
                        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                        if (playerCharacter)
                        {
                            PlayerBody playerBody = playerCharacter.GetPlayerBody();
                            if (playerBody)
                            {
                                playerCamera.transform.LookAt(playerBody.GetHead().transform);
                            }
                        }
                    }
                }
            }
            // Eases by deltaTime * 5 along the shorter arc, so the camera swings smoothly toward
            // the target angle.
            rotationValue = Mathf.LerpAngle(rotationValue, targetRotationValue, Time.deltaTime * 5);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (playerRenderTexture)
        {
            playerRenderTexture.Release();
            playerRenderTexture = null;
        }
    }

    /// <summary>
    /// The previous local driver is stopped first, which clears the camera so the single-camera
    /// check in StartDye passes for the next one.
    /// </summary>
    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (previousDriver != null && previousDriver.IsLocal())
        {
            StopDye(previousDriver);
        }

        if (currentDriver != null && currentDriver.IsLocal())
        {
            StartDye(currentDriver);
        }
    }

    public int GetCost()
    {
        return cost;
    }

    public void SetTargetRotationValue(float targetRotationValue)
    {
        this.targetRotationValue = targetRotationValue;
    }

    public float GetTargetRotationValue()
    {
        return targetRotationValue;
    }

    public RenderTexture GetPlayerRenderTexture()
    {
        return playerRenderTexture;
    }

    /// <summary>
    /// Fetches the component lazily, so callers get it even before Awake has run.
    /// </summary>
    public ActionEnterExitInteract GetActionEnterExitInteract()
    {
        if (actionInteract == null)
        {
            actionInteract = GetComponent<ActionEnterExitInteract>();
        }
        return actionInteract;
    }

    public void SetSelectedClothes(ClothingSelectionType selectedClothing)
    {
        this.selectedClothing = selectedClothing;
    }

    /// <summary>
    /// False when there is no driver or no character customize to ask.
    /// </summary>
    public bool IsWearingOutfit()
    {
        if (!actionInteract)
        {
            return false;
        }

        PlayerController playerController = actionInteract.GetDriverController();
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if(playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if(characterCustomize)
                {
                    return characterCustomize.IsWearingOutfit();
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the primary color of the selected slot's piece, or white when there is none. Unlike
    /// the setters, it reads the controller passed in rather than the current driver.
    /// </summary>
    public Color GetCurrentClothingColor(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    ClothingPiece clothingPiece = characterCustomize.GetClothingPiece(selectedClothing);
                    if (clothingPiece)
                    {
                        return clothingPiece.GetPrimaryColor();
                    }
                }
            }
        }

        return Color.white;
    }

    /// <summary>
    /// Recolors the selected piece on the current driver's character; this stays a preview until
    /// Buy sends the clothes through ApplyDye.
    /// </summary>
    public void SetCurrentClothingColor(Color color)
    {
        if (!actionInteract)
        {
            return;
        }

        PlayerController playerController = actionInteract.GetDriverController();
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    ClothingPiece clothingPiece = characterCustomize.GetClothingPiece(selectedClothing);
                    if (clothingPiece)
                    {
                        clothingPiece.SetPrimaryColor(color);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Calls Default on the selected slot's piece of the current driver, doing nothing when any
    /// link in the chain is missing.
    /// </summary>
    public void SetCurrentClothingToDefault()
    {
        if (!actionInteract)
        {
            return;
        }

        PlayerController playerController = actionInteract.GetDriverController();
        if (playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    ClothingPiece clothingPiece = characterCustomize.GetClothingPiece(selectedClothing);
                    if (clothingPiece)
                    {
                        clothingPiece.Default();
                    }
                }
            }
        }
    }
}
