using HawkNetworking;

/// <summary>
/// Boat input message; Serialize and Deserialize must keep the same field order.
/// </summary>
public struct BoatInput : IInput
{
    public float acceleration;
    public float steering;

    public void ResetInput()
    {
        acceleration = 0.0f;
        steering = 0.0f;
    }

    public void Deserialize(HawkNetReader reader)
    {
        acceleration = reader.ReadCompressedSingleInput();
        steering = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(acceleration);
        writer.WriteCompressedInput(steering);
    }
}
