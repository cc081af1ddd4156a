/// <summary>
/// A UnitySingleton for UIMultiplayerMenuCanvas with no members of its own.
/// </summary>
public class UIMultiplayerMenuCanvasInstance : UnitySingleton<UIMultiplayerMenuCanvas>
{
}
