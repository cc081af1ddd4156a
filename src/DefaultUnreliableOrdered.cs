/// <summary>
/// Ids of the network messages GameInstanceMode sends; unique among all message ids (see EMessageTypes).
/// </summary>
public enum DefaultUnreliableOrdered : byte
{
    GameInstance_GameType = 103
}
