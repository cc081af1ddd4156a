/// <summary>
/// Marks UI that belongs to one local player, so the player's event system tells it apart from shared UI.
/// </summary>
public interface IUIPlayerBased
{
}
