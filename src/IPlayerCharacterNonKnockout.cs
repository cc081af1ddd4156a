/// <summary>
/// Marks an object that never knocks a player character out when the character hits it.
/// </summary>
public interface IPlayerCharacterNonKnockout
{
}
