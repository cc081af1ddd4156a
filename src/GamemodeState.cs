/// <summary>
/// Byte-sized match phases, declared in order from waiting for players through match end.
/// </summary>
public enum GamemodeState : byte
{
    WaitingForPlayers,
    MatchStarted,
    RoundStarted,
    Game,
    RoundEnded,
    MatchEnded
}
