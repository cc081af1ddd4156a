/// <summary>
/// None is zero, and each other money kind has its own bit.
/// </summary>
public enum MoneyType
{
    None = 0,
    MoneyBag = 1 << 0,
    Artifact = 1 << 1,
    Treasure = 1 << 2,
    Fish = 1 << 3,
}
