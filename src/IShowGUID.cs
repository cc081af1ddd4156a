/// <summary>
/// Switches the visibility of a GUID display on or off.
/// </summary>
public interface IShowGUID
{
    void SetVisible(bool bVisible);
}
