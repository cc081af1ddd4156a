/// <summary>
/// Basic UI visibility operations: query, show, hide and toggle.
/// </summary>
public interface IUIElement
{
    bool IsShowing();
    void Show();
    void Hide();
    void Toggle();
}
