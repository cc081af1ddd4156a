/*
 * Byte codes for network messages, numbered 101 to 109 with no gaps, so each value names one
 * message kind.
 */
#region PUBLIC_API
public static class WobblyNetworkMessages
{
    public const byte WORLD_TRANSFORM_SYNC = 101;
    public const byte WORLD_TRANSFORM_SYNC_INIT = 102;

    public const byte AUTHENTICATION_FAILED = 103;
    public const byte SERVERTYPEGANE_CHANGED = 104;

    /// <summary>
    /// Local player join request, join connected and dropout request take 105 to 107.
    /// </summary>
    public const byte LOCAL_PLAYER_JOIN_REQUEST = 105;
    public const byte LOCAL_PLAYER_JOIN_CONNECTED = 106;
    public const byte LOCAL_PLAYER_DROPOUT_REQUEST = 107;

    public const byte HEDGE_INTERACT = 108;

    public const byte PHYSICS_PRECISION_MODE_CHANGED = 109;
}
#endregion
