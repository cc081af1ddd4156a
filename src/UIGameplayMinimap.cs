/// <summary>
/// Minimap HUD element that shows a render texture, rotates a north marker, and shows the input
/// glyph for the "Map" action. The glyph is refreshed on show and whenever the last active
/// controller changes. While any lock handle is held, Show and Hide are ignored, so locking freezes
/// the current visibility.
/// </summary>
public class UIGameplayMinimap : UIPlayerBasedElement
{
    private const string Map_Rewired = "Map";
    [UnityEngine.SerializeField]
    private UnityEngine.UI.RawImage minimapImage;
    [UnityEngine.SerializeField]
    private UnityEngine.RectTransform northAnchor;
    [UnityEngine.SerializeField]
    private UnityEngine.UI.Image mapGlypthImage;
    /// <summary>
    /// Works as a count of locks. Adding the same handle twice takes two Unlock calls, because
    /// List.Remove removes only one occurrence.
    /// </summary>
    private System.Collections.Generic.List<object> handles = new System.Collections.Generic.List<object>();
    protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        this.UpdateMapIcon();
    }
    public void SetRenderTexture(UnityEngine.RenderTexture renderTexture)
    {
        if (!this.minimapImage)
            return;
        this.minimapImage.texture = renderTexture;
    }
    public void SetNorthAnchorZRotation(float angle)
    {
        if (!this.northAnchor)
            return;
        // Rotates around the Z axis by the given angle in degrees.
        this.northAnchor.transform.localRotation = UnityEngine.Quaternion.AngleAxis(angle, UnityEngine.Vector3.forward);
    }
    private void UpdateMapIcon()
    {
        if (!this.mapGlypthImage)
            return;
        Rewired.Player rewiredPlayer = this.GetRewiredPlayer();
        this.mapGlypthImage.sprite = InputGlyphs.GetGlyph(rewiredPlayer, Map_Rewired);
    }
    public override void Show()
    {
        if (this.handles.Count != 0)
            return;
        base.Show();
        this.UpdateMapIcon();
    }
    public override void Hide()
    {
        if (this.handles.Count != 0)
            return;
        base.Hide();
    }
    public void Lock(object handle)
    {
        this.handles.Add(handle);
    }
    public void Unlock(object handle)
    {
        this.handles.Remove(handle);
    }
}
