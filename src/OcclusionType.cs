/// <summary>
/// Byte levels: None at zero, then half and full occlusion.
/// </summary>
public enum OcclusionType : byte
{
    None = 0,
    Half,
    Full
}
