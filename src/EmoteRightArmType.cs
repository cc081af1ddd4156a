/// <summary>
/// A byte enum with a single value, None, which is zero.
/// </summary>
public enum EmoteRightArmType : byte
{
    None,
}
