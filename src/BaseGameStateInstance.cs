/// <summary>
/// Singleton holder typed to BaseGameState, adding no members of its own.
/// </summary>
public class BaseGameStateInstance : UnitySingleton<BaseGameState>
{
}
