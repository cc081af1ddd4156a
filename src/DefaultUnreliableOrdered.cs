/// <summary>
/// Ids of the network messages GameInstanceMode sends, taken from the game's message id table
/// (WobblyNetworkMessages): the game type is sent when the server type changes.
/// </summary>
public enum DefaultUnreliableOrdered : byte
{
    GameInstance_GameType = WobblyNetworkMessages.SERVERTYPEGANE_CHANGED
}
