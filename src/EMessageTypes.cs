/// <summary>
/// Ids of the network messages GameInstance sends, taken from the game's message id table
/// (WobblyNetworkMessages), so every peer reads each id as the same message.
/// </summary>
public enum EMessageTypes : byte
{
    PhysicsPrecisionMode = WobblyNetworkMessages.PHYSICS_PRECISION_MODE_CHANGED
}
