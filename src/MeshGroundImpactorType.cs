/// <summary>
/// Each impactor kind, None included, has its own bit, starting at one.
/// </summary>
public enum MeshGroundImpactorType
{
    None = 1 << 0,
    Wheel = 1 << 1,
    Plow = 1 << 2,
    Seed = 1 << 3
}
