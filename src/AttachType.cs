/// <summary>
/// There are three body-part bits, and AttachAll is int.MaxValue, which sets every bit those three
/// use.
/// </summary>
public enum AttachType
{
    AttachHip = 1 << 0,
    AttachChest = 1 << 1,
    AttachHead = 1 << 2,
    AttachAll = int.MaxValue
}
