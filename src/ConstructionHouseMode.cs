/// <summary>
/// A byte mode where None is zero, followed by construction and destruction.
/// </summary>
public enum ConstructionHouseMode : byte
{
    None = 0,
    Construction = 1,
    Destruction = 2,
}
