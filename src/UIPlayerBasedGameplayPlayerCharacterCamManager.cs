/*
 * Shows a small render-texture view floating above every other networked player's character in the
 * local player's UI. The manager listens to GameInstance character assign and unassign events and
 * keeps at most one widget per character in a dictionary. CreateInstance links each widget to the
 * character's render-texture camera. If the local controller's gameplay camera does not exist yet,
 * it waits for that camera to be created. Once the UI camera is known, the widget runs on each
 * pre-cull: it decides visibility from camera facing, a global flag and distance fading, moves
 * itself above the character's head, and asks the render-texture camera to show or hide for it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Rewired;

public class UIPlayerBasedGameplayPlayerCharacterCam : MonoBehaviour
{
    /// <summary>
    /// The head offset grows with distance as distance * INC_HEIGHT_OFFSET + MIN_HEIGHT_OFFSET and
    /// is clamped to this range; at distance 100 that gives 100 * 0.1 + 5 = 15 world units.
    /// </summary>
    private const float MIN_HEIGHT_OFFSET = 5.0f;
    private const float MAX_HEIGHT_OFFSET = 400.0f;
    private const float INC_HEIGHT_OFFSET = 0.1f;
    /// <summary>
    /// Largest alpha the background and image ever get, reached once the fade is complete.
    /// </summary>
    private const float ALPHA = 0.5f;
    /// <summary>
    /// The fade starts at DST_FADE_START, and DST_FADE_END is the length of the fade span, not an
    /// absolute distance: alpha rises from 0 at distance 30 to full at distance 80.
    /// </summary>
    private const float DST_FADE_START = 30.0f;
    private const float DST_FADE_END = 50.0f;

    /// <summary>
    /// Static, so one switch hides or shows the cams of all widgets at once; it is ANDed into the
    /// per-frame visibility test.
    /// </summary>
    public static bool PlayerCamVisible = true;

    [SerializeField]
    private RectTransform playerUI;

    [SerializeField]
    private RawImage rawImage;

    [SerializeField]
    private Image backgroundImage;

    private PlayerCharacter playerCharacter;
    private UICamera uICamera;
    private GameplayCamera gameplayCamera;
    private RectTransform canvasRectTransform;
    private RectTransform rectTransform;
    private PlayerRenderTextureCamera renderTextureCamera;
    private UIPlayerBasedGameplayPlayerCharacterCamManager camManager;

    /// <summary>
    /// Returns null when the prefab, the manager or the character is missing, or when the character
    /// has no render-texture camera. The instance is parented under the manager with its local
    /// transform kept. For an active prefab, Awake runs inside Instantiate, before any of these
    /// fields are set, so Awake must not rely on them.
    /// </summary>
    public static UIPlayerBasedGameplayPlayerCharacterCam CreateInstance(UIPlayerBasedGameplayPlayerCharacterCamManager camManager, PlayerCharacter playerCharacter)
    {
        UIPlayerBasedGameplayPlayerCharacterCam instance = null;

        UIPlayerBasedGameplayPlayerCharacterCam prefab = UnitySingleton<PersistentContentManager>.Instance.GetBasedGameplayPlayerCharacterCamPrefab();

        if (prefab && camManager && playerCharacter)
        {
            PlayerRenderTextureCamera renderTextureCamera = playerCharacter.GetPlayerRenderTextureCamera();
            if (renderTextureCamera)
            {
                instance = GameObject.Instantiate(prefab, camManager.transform, false);
                instance.playerCharacter = playerCharacter;
                instance.rawImage.texture = renderTextureCamera.GetRenderTexture();
                instance.renderTextureCamera = renderTextureCamera;
                instance.camManager = camManager;

                PlayerController playerController = camManager.GetPlayerController();
                if (playerController)
                {
                    instance.gameplayCamera = playerController.GetGameplayCamera();
                    if (!instance.gameplayCamera)
                    {
                        // No gameplay camera yet: wait for the controller's creation event, whose
                        // handler unsubscribes itself after the first call.
                        playerController.onGameplayCameraCreated += instance.OnGameplayCameraCreated;
                    }
                    else
                    {
                        instance.OnGameplayCameraAssigned(instance.gameplayCamera);
                    }
                }
            }
        }

        return instance;
    }

    private void Awake()
    {
        // Looked up here because the prefab is instantiated under the manager, which is itself a
        // UIPlayerBasedCanvas.
        UIPlayerBasedCanvas canvas = GetComponentInParent<UIPlayerBasedCanvas>();
        if (canvas)
        {
            canvasRectTransform = canvas.GetComponent<RectTransform>();
        }

        rectTransform = GetComponent<RectTransform>();
    }

    /// <summary>
    /// One-shot handler: it unsubscribes first, so later camera creations on the same controller do
    /// not re-run the setup.
    /// </summary>
    private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
    {
        playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;

        this.gameplayCamera = gameplayCamera;
        OnGameplayCameraAssigned(gameplayCamera);
    }

    private void OnGameplayCameraAssigned(GameplayCamera gameplayCamera)
    {
        if (!gameplayCamera)
        {
            return;
        }

        uICamera = gameplayCamera.GetUICamera();
        if (uICamera)
        {
            // From here on, positioning and visibility are driven by the UI camera's pre-cull,
            // once for each frame that camera renders.
            uICamera.onPreCull += OnUICameraPreCull;
        }
    }

    /// <summary>
    /// The default state is hidden. Only a character owned by a different controller than the
    /// manager's can become visible, and only if it passes the checks below.
    /// </summary>
    private void OnUICameraPreCull(UICamera uiCamera)
    {
        if (!playerCharacter || !playerUI)
        {
            return;
        }

        Camera camera = gameplayCamera.GetCamera();
        if (camera)
        {
            bool playerUiVisible = false;

            // Only compute for other player characters
            if (playerCharacter.GetPlayerController() != camManager.GetPlayerController())
            {
                Vector3 cameraForward = camera.transform.forward;
                Vector3 characterDirection = (playerCharacter.GetPlayerPosition() - camera.transform.position).normalized;

                // A dot product of zero or more means the character is ahead of or level with the
                // camera plane. Characters behind the camera are hidden, which also keeps the
                // later WorldToScreenPoint from projecting points behind the camera.
                playerUiVisible = Vector3.Dot(cameraForward, characterDirection) >= 0.0f && PlayerCamVisible;
                if (playerUiVisible)
                {
                    float distance = Vector3.Distance(playerCharacter.GetPlayerPosition(), camera.transform.position);

                    // Handle fading
                    playerUiVisible &= UpdateFading(distance);

                    // Handle height offset
                    if (playerUiVisible)
                    {
                        UpdateHeightOffset(camera, gameplayCamera.GetCanvasRectTransform(), distance);
                    }
                }
            }

            // Update Show/Hide
            if (playerUiVisible)
            {
                playerUI.gameObject.SetActive(true);
                if (renderTextureCamera)
                {
                    // Show and Hide are called on every pre-cull with this widget as the argument,
                    // not only when visibility changes.
                    renderTextureCamera.Show(this);
                }
            }
            else
            {
                playerUI.gameObject.SetActive(false);
                if (renderTextureCamera)
                {
                    renderTextureCamera.Hide(this);
                }
            }
        }
    }

    /// <summary>
    /// Sets the alpha of the background and the raw image, and returns whether the result is
    /// visible. At distance 55, dstFade = 25, and 25 / 50 * 0.5 gives 0.25. Past 80 the alpha stays
    /// at 0.5. Under 30 it goes negative.
    /// </summary>
    private bool UpdateFading(float distance)
    {
        float alpha = ALPHA;
        float dstFade = distance - DST_FADE_START;
        if (dstFade <= DST_FADE_END)
        {
            alpha = dstFade / DST_FADE_END;
            alpha *= ALPHA;
        }

        if (backgroundImage)
        {
            Color color = backgroundImage.color;
            color.a = alpha;
            backgroundImage.color = color;
        }

        if (rawImage)
        {
            Color color = rawImage.color;
            color.a = alpha;
            rawImage.color = color;
        }

        // Anything at or below 0.001, including the negative values at close range, counts as
        // invisible.
        return (alpha > 0.001f);
    }

    private void UpdateHeightOffset(Camera camera, RectTransform canvasRectTransform, float distance)
    {
        if (camera && canvasRectTransform && rectTransform)
        {
            // The offset is clamped, so a very close character gets at least 5 units and a very
            // distant one at most 400.
            float heightOffset = Mathf.Clamp(distance * INC_HEIGHT_OFFSET + MIN_HEIGHT_OFFSET, MIN_HEIGHT_OFFSET, MAX_HEIGHT_OFFSET);

            Vector3 worldPos = playerCharacter.GetPlayerPosition();
            worldPos.y += heightOffset;

            // The Vector3 result is narrowed to Vector2, dropping depth.
            Vector2 screenPos = camera.WorldToScreenPoint(worldPos);
            // The gameplay camera's canvas rect, passed in, is used as the reference rectangle
            // here. If the conversion fails, the widget keeps its previous position.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRectTransform, screenPos, camera, out Vector2 anchoredPos))
            {
                rectTransform.anchoredPosition = anchoredPos;
            }
        }
    }

    /// <summary>
    /// Unhooks from the UI camera so it stops calling into a destroyed widget.
    /// </summary>
    private void OnDestroy()
    {
        if (uICamera)
        {
            uICamera.onPreCull -= OnUICameraPreCull;
        }
    }
}

[DisallowMultipleComponent]
public class UIPlayerBasedGameplayPlayerCharacterCamManager : UIPlayerBasedCanvas
{
    /// <summary>
    /// One widget per tracked character, so assigning the same character twice cannot create
    /// duplicates.
    /// </summary>
    private Dictionary<PlayerCharacter, UIPlayerBasedGameplayPlayerCharacterCam> playerCamUI = new Dictionary<PlayerCharacter, UIPlayerBasedGameplayPlayerCharacterCam>();

    protected override void Start()
    {
        base.Start();

        // Covers characters assigned after Start. Characters that already exist are picked up in
        // AssignPlayerController.
        GameInstance.Instance.onAssignedPlayerCharacter += OnAssignedPlayerCharacter;
        GameInstance.Instance.onUnassignedPlayerCharacter += OnUnassignedPlayerCharacter;
    }

    public override void AssignPlayerController(PlayerController playerController)
    {
        base.AssignPlayerController(playerController);

        // Replays every existing character through the assign handler once the local controller is
        // known. The ContainsKey check keeps this harmless for characters already tracked.
        GameInstance.Instance.IteratePlayerCharacters(x =>
        {
            OnAssignedPlayerCharacter(x);
        });
    }

    private void OnDestroy()
    {
        GameInstance.Instance.onAssignedPlayerCharacter -= OnAssignedPlayerCharacter;
        GameInstance.Instance.onUnassignedPlayerCharacter -= OnUnassignedPlayerCharacter;

        // Destroys the widget objects that still exist, skipping entries already destroyed
        // elsewhere.
        foreach (var kvp in playerCamUI)
        {
            if (kvp.Value)
            {
                GameObject.Destroy(kvp.Value.gameObject);
            }
        }
    }

    private void OnAssignedPlayerCharacter(PlayerCharacter playerCharacter)
    {
        // Adds a widget only for characters that are not yet tracked, that belong to a different
        // controller than this canvas's, and that have a network object.
        if (!playerCamUI.ContainsKey(playerCharacter) && playerCharacter.GetPlayerController() != GetPlayerController() && playerCharacter.networkObject != null)
        {
            UIPlayerBasedGameplayPlayerCharacterCam uI = UIPlayerBasedGameplayPlayerCharacterCam.CreateInstance(this, playerCharacter);
            if (uI)
            {
                // A failed CreateInstance leaves no entry, so a later assign event or
                // AssignPlayerController call can try again.
                playerCamUI.Add(playerCharacter, uI);
            }
        }
    }

    private void OnUnassignedPlayerCharacter(PlayerCharacter playerCharacter)
    {
        if (playerCamUI.TryGetValue(playerCharacter, out UIPlayerBasedGameplayPlayerCharacterCam uI))
        {
            // The entry is removed before the object is destroyed, so the dictionary never holds a
            // widget that is pending destruction.
            playerCamUI.Remove(playerCharacter);
            GameObject.Destroy(uI.gameObject);
        }
    }

    /// <summary>
    /// Returns null for untracked characters, including the local player's own character, which is
    /// never added.
    /// </summary>
    public UIPlayerBasedGameplayPlayerCharacterCam GetCharacterCam(PlayerCharacter playerCharacter)
    {
        if (playerCamUI.TryGetValue(playerCharacter, out UIPlayerBasedGameplayPlayerCharacterCam uI))
        {
            return uI;
        }

        return null;
    }
}
