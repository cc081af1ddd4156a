/// <summary>
/// Adds nothing to BaseGameState; TrashDispensorGameState derives from it.
/// </summary>
public abstract class BaseArcadeGameState : BaseGameState
{
}
