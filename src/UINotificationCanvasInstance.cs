/// <summary>
/// A UnitySingleton for UINotificationCanvas with no members of its own.
/// </summary>
public class UINotificationCanvasInstance : UnitySingleton<UINotificationCanvas>
{
}
