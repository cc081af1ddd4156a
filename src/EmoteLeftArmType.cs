/// <summary>
/// A byte enum where None is zero and Wave is one.
/// </summary>
public enum EmoteLeftArmType : byte
{
    None,
    Wave,
}
