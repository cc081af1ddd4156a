using HawkNetworking;

/// <summary>
/// A flame's health as a fraction of its starting health, sent from the server to the clients.
/// </summary>
public struct BurningFlameUpdate : IHawkMessage
{
    public float healthInput;

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(healthInput);
    }

    public void Deserialize(HawkNetReader reader)
    {
        healthInput = reader.ReadSingle();
    }
}
