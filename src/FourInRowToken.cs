/// <summary>
/// A byte cell value where None is zero, followed by one value for each of two tokens.
/// </summary>
public enum FourInRowToken : byte
{
    None = 0,
    Token1,
    Token2
}
