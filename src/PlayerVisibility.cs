/// <summary>
/// Gives one bit per player for four players, and All is int.MaxValue, which sets every one of
/// those bits.
/// </summary>
public enum PlayerVisibility
{
    None = 0,
    Player0 = 1 << 0,
    Player1 = 1 << 1,
    Player2 = 1 << 2,
    Player3 = 1 << 3,
    All = int.MaxValue
}
