/// <summary>
/// Gameplay HUD canvas that forwards calls to its child elements: the interact notification,
/// minimap, input hints and emote wheel. Each call is skipped when its element is not assigned.
/// Awake sets the starting visibility: hints are forced shown and the other three are forced
/// hidden.
/// </summary>
public class UIPlayerBasedGameplayGameCanvas : UIPlayerBasedCanvas
{
    [UnityEngine.SerializeField]
    private UIPlayerBasedGameplayInteractNotification interactNotification;
    [UnityEngine.SerializeField]
    private UIGameplayMinimap minimap;
    [UnityEngine.SerializeField]
    private UIPlayerBasedGameplayInputHintCanvas inputHintCanvas;
    [UnityEngine.SerializeField]
    private UIGameplayEmoteWheel emoteWheel;
    protected override void Awake()
    {
        base.Awake();
        if (this.inputHintCanvas)
            this.inputHintCanvas.ForceShow();
        if (this.interactNotification)
            this.interactNotification.ForceHide();
        if (this.minimap)
            this.minimap.ForceHide();
        if (!this.emoteWheel)
            return;
        this.emoteWheel.ForceHide();
    }
    /// <summary>
    /// The handle is passed through so that several callers can share the notification; it stays
    /// visible until every handle has been hidden.
    /// </summary>
    public void ShowInteractNotification(object handle, string actionid, string text, bool bTextGlypth = false)
    {
        if (!this.interactNotification)
            return;
        this.interactNotification.Show(handle, actionid, text, bTextGlypth);
    }
    public void HideInteractNotification(object handle)
    {
        if (!this.interactNotification)
            return;
        this.interactNotification.Hide(handle);
    }
    public void ShowEmoteWheel()
    {
        if (!this.emoteWheel)
            return;
        this.emoteWheel.Show();
    }
    public void HideEmoteWheel()
    {
        if (!this.emoteWheel)
            return;
        this.emoteWheel.Hide();
    }
    public void ShowMinimap()
    {
        if (!this.minimap)
            return;
        this.minimap.Show();
    }
    public void HideMinimap()
    {
        if (!this.minimap)
            return;
        this.minimap.Hide();
    }
    /// <summary>
    /// While any lock handle is held, the minimap ignores Show and Hide.
    /// </summary>
    public void UnlockMinimap(object handle)
    {
        if (!this.minimap)
            return;
        this.minimap.Unlock(handle);
    }
    public void LockMinimap(object handle)
    {
        if (!this.minimap)
            return;
        this.minimap.Lock(handle);
    }
    public void ToggleMinimap()
    {
        if (!this.minimap)
            return;
        this.minimap.Toggle();
    }
    public UIGameplayMinimap GetMinimap()
    {
        return this.minimap;
    }
    public UIPlayerBasedGameplayInputHintCanvas GetInputHintCanvas()
    {
        return this.inputHintCanvas;
    }
}
