/// <summary>
/// A UI element that can also switch its interactability on or off.
/// </summary>
public interface IUICanvas : IUIElement
{
    void SetInteractable(bool bInteractable);
}
