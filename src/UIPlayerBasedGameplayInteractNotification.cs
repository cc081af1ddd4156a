/// <summary>
/// Shared interact prompt controlled by handles. Show records a handle, takes the latest action id
/// and text, activates the object and refreshes the display; Hide(handle) drops that handle and
/// hides only when none are left. UpdateGlyph sets the action's icon and can replace action names
/// in the text with inline glyph sprites, then rebuilds the layout. It runs on each Show and
/// whenever the last active controller changes.
/// </summary>
public class UIPlayerBasedGameplayInteractNotification : UIPlayerBasedElement
{
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Image buttonIconImage;
    [UnityEngine.SerializeField]
    private TMPro.TextMeshProUGUI text;
    [UnityEngine.SerializeField]
    private UnityEngine.RectTransform layoutRect;
    private System.Collections.Generic.List<object> showHandles = new System.Collections.Generic.List<object>();
    private string actionid;
    private string textString;
    private bool bTextGlypth;
    public void Show(object handle, string actionid, string textString, bool bTextGlypth)
    {
        // Each handle is stored once, so a single Hide(handle) releases it however many times Show
        // was called with it.
        if (!this.showHandles.Contains(handle))
            this.showHandles.Add(handle);
        // The most recent caller's text and action replace any earlier ones, even while other
        // handles are still held.
        this.bTextGlypth = bTextGlypth;
        this.textString = textString;
        if (!this.IsShowing())
            this.gameObject.SetActive(true);
        this.actionid = actionid;
        if (this.buttonIconImage)
            this.buttonIconImage.gameObject.SetActive(actionid != null);
        this.UpdateGlyph();
    }
    public void Hide(object handle)
    {
        this.showHandles.Remove(handle);
        if (this.showHandles.Count > 0)
            return;
        // Calls the parameterless Hide only after the last handle is gone.
        this.Hide();
    }
    protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        this.UpdateGlyph();
    }
    private void UpdateGlyph()
    {
        UnityEngine.Sprite glyph = InputGlyphs.GetGlyph(this.GetPlayerBasedUI().GetRewiredPlayer(), this.actionid);
        if (glyph && this.buttonIconImage)
            this.buttonIconImage.sprite = glyph;
        if (this.text)
        {
            if (this.bTextGlypth)
            {
                TMPro.TMP_SpriteAsset usedSpriteAsset = null;
                string glyphText = InputGlyphs.ReplaceActionTextWithGlypths(this.textString, this.GetRewiredPlayer(), out usedSpriteAsset);
                // The sprite asset is replaced only when glyph replacement reports one, so the
                // text can render the inline glyph sprites.
                if (usedSpriteAsset)
                    this.text.spriteAsset = usedSpriteAsset;
                this.text.text = glyphText;
            }
            else
                this.text.text = this.textString;
        }
        // Rebuilds immediately so text or icon changes resize the layout in the same frame.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(this.layoutRect);
    }
}
