/// <summary>
/// Abstract base with no members, which the empty developer menu classes extend.
/// </summary>
public abstract class DeveloperMenuBase
{
}
