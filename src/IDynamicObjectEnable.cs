/// <summary>
/// Provides enable and disable hooks, with a check on whether enabling is allowed.
/// </summary>
public interface IDynamicObjectEnable
{
    void EnableDynamicObject();
    void DisableDynamicObject();
    bool IsAllowedToEnableDynamicObject();
}
