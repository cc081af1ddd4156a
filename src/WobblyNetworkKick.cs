/// <summary>
/// Network kick reasons; Kicked, valued 0, is the only one.
/// </summary>
public enum WobblyNetworkKick
{
    Kicked,
}
