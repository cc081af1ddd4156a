/// <summary>
/// A boolean target that can be set directly or toggled.
/// </summary>
public interface IWobblySetBool
{
    void Set(bool bValue);
    void Toggle();
}
