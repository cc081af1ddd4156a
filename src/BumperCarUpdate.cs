using HawkNetworking;

/// <summary>
/// State the host sends to every peer so the bumper car's engine sound follows its throttle.
/// </summary>
public struct BumperCarUpdate : IHawkMessage
{
    public float currentSpeedInput;

    public void Deserialize(HawkNetReader reader)
    {
        currentSpeedInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(currentSpeedInput);
    }
}
