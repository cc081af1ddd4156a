/// <summary>
/// Three priority levels, from High at zero down to Low at two.
/// </summary>
public enum NetworkPriory
{
    High,
    Medium,
    Low
}
