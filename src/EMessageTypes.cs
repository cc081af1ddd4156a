/// <summary>
/// Ids of the network messages GameInstance sends. They share one byte with every other message id
/// (101, 102 transform sync, 103 game type, 105 to 107 local players), so each must stay unique.
/// </summary>
public enum EMessageTypes : byte
{
    PhysicsPrecisionMode = 104
}
