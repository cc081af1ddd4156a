/// <summary>
/// One input-hint slot showing a text and the glyph for an action. The glyph is refreshed when the
/// action name changes, when the last active controller changes, and about once per second from
/// Update.
/// </summary>
public class UIPlayerBasedGameplayInputHint : UIPlayerBasedElement
{
    private const float UpdateInterval = 1f;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Text hintText;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Image hintImage;
    private string actionName;
    private float time;
    public void Set(InputHintData data)
    {
        // Refreshes the glyph only when the action changes; the text is written on every call.
        if (data.actionName != this.actionName)
        {
            this.actionName = data.actionName;
            this.UpdateHintImage();
        }
        if (this.hintText)
        {
            this.hintText.text = data.hintText;
        }
    }
    protected override void OnLastActiveControllerChanged(Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);
        this.UpdateHintImage();
    }
    private void UpdateHintImage()
    {
        if (!this.hintImage)
            return;
        UnityEngine.Sprite glyph = InputGlyphs.GetGlyph(this.GetRewiredPlayer(), this.actionName);
        // A missing glyph leaves the old sprite in place, and an identical sprite is not
        // reassigned.
        if (!glyph || this.hintImage.sprite == glyph)
            return;
        this.hintImage.sprite = glyph;
    }
    private void Update()
    {
        // Because time starts at 0, the first refresh happens once Time.time reaches 1, then at 2,
        // and so on.
        if (UnityEngine.Time.time - this.time < UpdateInterval)
            return;
        this.time = UnityEngine.Time.time;
        this.UpdateHintImage();
    }
}
