/// <summary>
/// Reports a single flag: whether the player is non-moveable.
/// </summary>
public interface IHandJointOverride
{
    bool IsPlayerNonMoveable();
}
