/// <summary>
/// A UnitySingleton for UIOptionsCanvas with no members of its own.
/// </summary>
public class UIOptionsCanvasInstance : UnitySingleton<UIOptionsCanvas>
{
}
