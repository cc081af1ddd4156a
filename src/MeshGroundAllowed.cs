/// <summary>
/// Three modes: allow nothing, allow everything, or allow specific items.
/// </summary>
public enum MeshGroundAllowed
{
    None,
    Everything,
    Specific
}
