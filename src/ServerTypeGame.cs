/// <summary>
/// Server kinds stored in a byte, with explicit values 0 to 3.
/// </summary>
public enum ServerTypeGame : byte
{
    None = 0,
    GameWorld = 1,
    ArcadeLobby = 2,
    Gamemode = 3,
}
