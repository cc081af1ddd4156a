/// <summary>
/// Runs a radial emote menu steered by the right stick. Each frame the stick's 2D axis is added
/// into a cursor offset that is clamped to a circle. That offset is turned into a screen point
/// through the UI camera and raycast against the UI to find a Button that belongs to this wheel.
/// When the hovered button changes, the old one is deselected, the new one is selected and a hover
/// sound plays. Show turns gameplay camera input off; Hide turns it back on and clicks the last
/// hovered button, so closing the wheel fires the emote under the cursor.
/// </summary>
public class UIGameplayEmoteWheel : UIPlayerBasedElement
{
    private const string RightStickX = "LookDeltaX";
    private const string RightStickY = "LookDeltaY";
    [UnityEngine.SerializeField]
    private float clampRadius = 393f;
    [UnityEngine.SerializeField]
    private UnityEngine.RectTransform fakeMouseTransform;
    [FMODUnity.EventRef]
    [UnityEngine.SerializeField]
    private string hoverSound = "event:/UI/UI_ButtonHover";
    private UnityEngine.RectTransform canvasRectTransform;
    private int rightStickX_id;
    private int rightStickY_id;
    private UnityEngine.Vector2 cursorOffset;
    private UnityEngine.EventSystems.PointerEventData pointerEvent = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current);
    private System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult> results = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
    private UnityEngine.UI.Button previousSelected;
    protected override void Awake()
    {
        base.Awake();
        // Action ids are looked up once here so Update can read the axes by id every frame.
        this.rightStickX_id = Rewired.ReInput.mapping.GetActionId(RightStickX);
        this.rightStickY_id = Rewired.ReInput.mapping.GetActionId(RightStickY);
        UIPlayerBasedCanvas parentCanvas = this.GetComponentInParent<UIPlayerBasedCanvas>();
        if (parentCanvas)
            this.canvasRectTransform = parentCanvas.GetComponent<UnityEngine.RectTransform>();
        foreach (UnityEngine.UI.Button button in this.GetComponentsInChildren<UnityEngine.UI.Button>())
        {
            // Raycasts pass through pixels with alpha below 0.1, so only the visible part of each
            // button's image can be hovered, not its transparent corners.
            button.GetComponent<UnityEngine.UI.Image>().alphaHitTestMinimumThreshold = 0.1f;
        }
    }
    public override void Show()
    {
        // Repeated Show calls do nothing, so camera input is only switched off once.
        if (this.IsShowing())
            return;
        base.Show();
        this.SetGameplayCameraInputEnabled(false);
    }
    public override void Hide()
    {
        if (!this.IsShowing())
            return;
        base.Hide();
        this.SetGameplayCameraInputEnabled(true);
        // With nothing hovered, closing the wheel plays no emote.
        if (!this.previousSelected)
            return;
        this.previousSelected.onClick?.Invoke();
        this.previousSelected.OnDeselect(null);
        this.previousSelected = null;
    }
    private void Update()
    {
        Rewired.Player rewiredPlayer = this.GetRewiredPlayer();
        if (rewiredPlayer == null)
            return;
        UnityEngine.Vector2 axis2d = rewiredPlayer.GetAxis2D(this.rightStickX_id, this.rightStickY_id);
        // The stick value is scaled by 100 and added on every frame. At full right (1, 0) the
        // cursor moves 100 units per frame and reaches the 393 clamp in four frames.
        this.cursorOffset += axis2d * 100f;
        // Keeps the cursor on or inside the circle. For example, (300, 300) has a length of about
        // 424, so it is scaled down to about (278, 278).
        if (this.cursorOffset.magnitude >= this.clampRadius)
            this.cursorOffset = this.cursorOffset.normalized * this.clampRadius;
        PlayerController playerController = this.GetPlayerController();
        if (playerController)
        {
            if (this.fakeMouseTransform)
                this.fakeMouseTransform.anchoredPosition = this.cursorOffset;
            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera)
            {
                UICamera uiCamera = gameplayCamera.GetUICamera();
                if (uiCamera && this.canvasRectTransform)
                {
                    // Turns the pivot-relative offset into 0..1 viewport coordinates. Adding pivot
                    // × size moves the origin to the rect's lower-left corner, and dividing by
                    // size normalises it. With width 1920 and pivot 0.5, an x offset of 0 gives
                    // 960/1920 = 0.5, and 393 gives 1353/1920 ≈ 0.705.
                    UnityEngine.Rect rect = this.canvasRectTransform.rect;
                    UnityEngine.Vector2 viewportPoint = this.cursorOffset;
                    viewportPoint.x = viewportPoint.x + this.canvasRectTransform.pivot.x * rect.width;
                    viewportPoint.x = viewportPoint.x / rect.width;
                    viewportPoint.y = viewportPoint.y + this.canvasRectTransform.pivot.y * rect.height;
                    viewportPoint.y = viewportPoint.y / rect.height;
                    this.pointerEvent.position = uiCamera.GetCamera().ViewportToScreenPoint(viewportPoint);
                }
            }
        }
        // The results list is reused from frame to frame, so it is cleared before each raycast.
        this.results.Clear();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(this.pointerEvent, this.results);
        UnityEngine.UI.Button button = null;
        // Takes the first hit that has a Button and passes the GetComponentElseParent check for
        // UIGameplayEmoteWheel. Resetting to null stops a rejected hit from being kept as the
        // result.
        foreach (UnityEngine.EventSystems.RaycastResult result in this.results)
        {
            if (result.gameObject)
            {
                button = result.gameObject.GetComponent<UnityEngine.UI.Button>();
                if (button && UnityExtensions.GetComponentElseParent<UIGameplayEmoteWheel>(result.gameObject))
                    break;
                button = null;
            }
        }
        // Leaves early when the hover is unchanged, so select, deselect and the sound happen only
        // when the hover changes.
        if (this.previousSelected == button)
            return;
        if (this.previousSelected)
        {
            // Selection visuals are driven directly through OnSelect and OnDeselect with no event
            // data.
            this.previousSelected.OnDeselect(null);
        }
        if (button)
        {
            button.OnSelect(null);
            FMODUnity.RuntimeManager.PlayOneShot(this.hoverSound);
        }
        this.previousSelected = button;
    }
    /// <summary>
    /// Plays the emote only when both the controller and its character exist, but hides the wheel
    /// in every case.
    /// </summary>
    public void PlayEmote(CharacterEmote emote)
    {
        if (this.playerController)
        {
            PlayerCharacter playerCharacter = this.playerController.GetPlayerCharacter();
            if (playerCharacter)
                playerCharacter.PlayEmote(emote);
        }
        this.Hide();
    }
    /// <summary>
    /// Each OnEmote handler maps to one fixed CharacterEmote value.
    /// </summary>
    public void OnEmote_01()
    {
        this.PlayEmote(CharacterEmote.Emote_1);
    }
    public void OnEmote_02()
    {
        this.PlayEmote(CharacterEmote.Emote_2);
    }
    public void OnEmote_03()
    {
        this.PlayEmote(CharacterEmote.Emote_3);
    }
    public void OnEmote_04()
    {
        this.PlayEmote(CharacterEmote.Emote_4);
    }
    public void OnEmote_05()
    {
        this.PlayEmote(CharacterEmote.Emote_5);
    }
    public void OnEmote_06()
    {
        this.PlayEmote(CharacterEmote.Emote_6);
    }
}
