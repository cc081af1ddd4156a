/// <summary>
/// Player-based element subclass that declares no members of its own.
/// </summary>
public class UIPlayerBasedDeveloperMenu : UIPlayerBasedElement
{
}
