using HawkNetworking;

/// <summary>
/// Bumper boat input message; Serialize and Deserialize must keep the same field order.
/// </summary>
public struct BumperBoatInput : IInput
{
    public float acceleration;
    public float horizontal;
    public float cameraY;

    /// <summary>
    /// cameraY is not reset, so the boat keeps facing the last camera heading.
    /// </summary>
    public void ResetInput()
    {
        acceleration = 0.0f;
        horizontal = 0.0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        acceleration = reader.ReadCompressedSingleInput();
        horizontal = reader.ReadCompressedSingleInput();
        cameraY = reader.ReadCompressedAngle();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(horizontal);
        writer.WriteCompressedAngle(cameraY);
    }
}
