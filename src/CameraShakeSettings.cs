using HawkNetworking;

/// <summary>
/// A camera shake: it builds up over buildUpTime, shakes by up to pow for duration, then settles
/// over buildUpTime again. Sent as a message when the shaken camera belongs to a remote player.
/// </summary>
[System.Serializable]
public class CameraShakeSettings : IHawkMessage
{
    public float duration = 1.0f;
    public float pow = 1.0f;
    /// <summary>
    /// Must be above zero: the build-up divides by it.
    /// </summary>
    public float buildUpTime = 0.25f;

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(duration);
        writer.Write(pow);
        writer.Write(buildUpTime);
    }

    public void Deserialize(HawkNetReader reader)
    {
        duration = reader.ReadSingle();
        pow = reader.ReadSingle();
        buildUpTime = reader.ReadSingle();
    }
}
